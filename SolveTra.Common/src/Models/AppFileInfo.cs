/*
 * Property bag describing an application file: path, file name, app name, arguments and version.
 */
namespace SolveTra.Common.Models;
public class AppFileInfo
{
    public string? FullPath { get; set; }
    public string? FileName { get; set; }
    public string? AppName { get; set; }
    public string[]? Args { get; set; }
    public string? Version { get; set; }
}
