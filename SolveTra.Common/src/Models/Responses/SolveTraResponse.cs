/*
 * Response adding an exit code, output text and output file content.
 */
namespace SolveTra.Common.Models;

public class SolveTraResponse : BaseResponse
{
	public int ExitCode { get; set; }
	public string? OutData { get; set; }
	public string? OutFileContent { get; set; }
}
