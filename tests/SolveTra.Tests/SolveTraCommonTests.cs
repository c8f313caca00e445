/*
 * Checks the SolveTra.Common pieces that the form autofill relies on: the FieldWriteStatus flag
 * checks, TempFileManager's temporary folders kept per key, and ToUTF8 on null.
 */
using System.IO;
using System.Linq;
using SolveTra.Common.Enums;
using SolveTra.Common.Extensions;
using SolveTra.Common.Managers;
using Xunit;

namespace SolveTra.Tests
{
    public class SolveTraCommonTests
    {
        // the combinations that the form autofill decides on (ShouldClickNextButtonAsync)
        [Fact]
        public void FieldWriteStatusRules()
        {
            // Statuses are flag combinations, and the checks read set bits, so one value can carry
            // Loaded and NotLoaded together.
            var saved = FieldWriteStatus.Loaded | FieldWriteStatus.SaveSuccessful;
            var failedLoaded = FieldWriteStatus.Loaded | FieldWriteStatus.SaveFailed;
            var failedNotLoaded = FieldWriteStatus.NotLoaded | FieldWriteStatus.SaveFailed;

            Assert.True(saved.IsSaveSuccessful());
            Assert.False(saved.IsSaveFailed());
            // IsSaveSuccessful also needs Loaded. SaveSuccessful alone fails that check but passes
            // IsSaveSuccessfulRegardlessOfLoad.
            Assert.False(FieldWriteStatus.SaveSuccessful.IsSaveSuccessful());
            Assert.True(FieldWriteStatus.SaveSuccessful.IsSaveSuccessfulRegardlessOfLoad());
            Assert.True(failedLoaded.IsSaveFailedAndLoaded());
            Assert.False(failedLoaded.IsSaveFailedAndNotLoaded());
            Assert.True(failedNotLoaded.IsSaveFailedAndNotLoaded());
            // Adding NotLoaded to a loaded success is enough for IsSaveSuccessfulButNotLoaded,
            // even with Loaded still set.
            Assert.True((saved | FieldWriteStatus.NotLoaded).IsSaveSuccessfulButNotLoaded());
            Assert.True(FieldWriteStatus.None.IsNone());
            Assert.False(FieldWriteStatus.Loaded.IsNone());
        }

        [Fact]
        public void TempFileManagerKeepsOneFolderPerRequestAndCleansUp()
        {
            // TempFileManager is static: a key maps to one folder until it is cleaned up, and
            // different keys get different folders.
            var first = TempFileManager.CreateFolder("zadanie-1");
            var second = TempFileManager.GetFolder("zadanie-2", createIfNotExist: true);
            File.WriteAllText(Path.Combine(first, "plik.txt"), "x");

            Assert.Equal(first, TempFileManager.GetFolder("zadanie-1"));
            Assert.NotEqual(first, second);
            Assert.Equal(new[] { "plik.txt" }, TempFileManager.GetFiles("zadanie-1").Select(Path.GetFileName));
            // An unknown key gives an empty string from GetFolder but null from GetFiles.
            Assert.Equal(string.Empty, TempFileManager.GetFolder("nieznane"));
            Assert.Null(TempFileManager.GetFiles("nieznane"));
            // GetFileName gives a name for which no file exists yet in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), TempFileManager.GetFileName())));

            TempFileManager.CleanUpData("zadanie-1");
            Assert.False(Directory.Exists(first));
            Assert.True(Directory.Exists(second));

            // Without a key, every folder is removed and its key forgotten, so GetFolder returns
            // an empty string again.
            TempFileManager.CleanUpData();
            Assert.False(Directory.Exists(second));
            Assert.Equal(string.Empty, TempFileManager.GetFolder("zadanie-2"));
        }

        [Fact]
        public void ToUTF8OfNullIsNull()
        {
            Assert.Null(((string)null).ToUTF8());
        }
    }
}
