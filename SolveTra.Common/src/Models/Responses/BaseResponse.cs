/*
 * Base response holding only a request id, inherited by SolveTraResponse.
 */
namespace SolveTra.Common.Models;

public class BaseResponse
{
	public string? RequestId { get; set; }
}
