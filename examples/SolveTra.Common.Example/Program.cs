// Example of SolveTra.Common on the input it is given:
//   dotnet run --project examples/SolveTra.Common.Example -- <request id> <text> <statuses, e.g. Loaded,SaveFailed>
using System;
using System.IO;
using SolveTra.Common.Enums;
using SolveTra.Common.Extensions;
using SolveTra.Common.Managers;

var requestId = args.Length > 0 ? args[0] : "request-1";
var text = args.Length > 1 ? args[1] : "Zażółć gęślą jaźń";
var status = Enum.Parse<FieldWriteStatus>(args.Length > 2 ? args[2] : "Loaded,SaveSuccessful");

// TempFileManager: one folder per request id, its files, clean-up
var folder = TempFileManager.CreateFolder(requestId);
File.WriteAllText(Path.Combine(folder, "note.txt"), text);
Console.WriteLine($"Folder of {requestId}: {folder}");
Console.WriteLine($"Files: {string.Join(", ", TempFileManager.GetFiles(requestId)!)}");

Console.WriteLine($"ToUTF8: {text.ToUTF8()}");

Console.WriteLine($"{status}: IsSaveSuccessful={status.IsSaveSuccessful()}, IsSaveFailed={status.IsSaveFailed()}, " +
    $"IsSaveFailedAndNotLoaded={status.IsSaveFailedAndNotLoaded()}, IsNone={status.IsNone()}");

TempFileManager.CleanUpData(requestId);
Console.WriteLine($"Folder removed: {!Directory.Exists(folder)}");
