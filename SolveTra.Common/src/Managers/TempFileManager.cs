/*
 * Maps request ids to per-request temporary directories under one shared folder in the system temp
 * path, held in a static concurrent dictionary shared by all callers. CreateFolder, or GetFolder
 * with createIfNotExist, makes a directory at most once per registered id; GetFiles and the plain
 * GetFolder only read the map. CleanUpData(key) drops one entry and deletes its directory, while
 * the parameterless overload does this for every key and then removes the shared folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace SolveTra.Common.Managers
{
	public static class TempFileManager
	{
		/// <summary>
		/// Request id to full directory path; an entry lasts until CleanUpData removes it.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> TempDirectories = new();
		private static readonly string _mainTempDir = "solveTraAsystent";
		
		public static string GetFileName()
		{
			return Path.GetRandomFileName();
		}

		public static string[]? GetFiles(string requestId)
		{
			if (TempDirectories.TryGetValue(requestId, out string? folderPath))
			{
				return Directory.GetFiles(folderPath);
			}

			return null;
		}

		public static string GetFolder(string requestId, bool createIfNotExist = false)
		{
			if (TempDirectories.TryGetValue(requestId, out string? folderPath))
			{
				return folderPath;
			}
			
			// Without createIfNotExist an unknown id yields an empty string, not null.
			return createIfNotExist ? CreateFolder(requestId) : string.Empty;
		}

		public static string CreateFolder(string requestId)
		{
			// The directory is created inside the factory, so a known id returns its stored path
			// without touching the disk.
			return TempDirectories.GetOrAdd(requestId, _ =>
			{
				var folderName = Guid.NewGuid().ToString();
				var tempDirPath = Path.Combine(Path.GetTempPath(), _mainTempDir, folderName);
				Directory.CreateDirectory(tempDirPath);
				return tempDirPath;
			});
		}

		public static void CleanUpData(string key)
		{
			if(TempDirectories.TryRemove(key, out string? tempDirPath))
			{
				if (Directory.Exists(tempDirPath))
				{
					try
					{
						Directory.Delete(tempDirPath, true);
					}
					catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
					{
						// Delete errors are logged and swallowed; the map entry is already gone
						// either way.
						Console.WriteLine($"Error deleting directory {tempDirPath}: {ex.Message}");
					}
				}
			}
		}

		public static void CleanUpData()
		{
			// Copying the keys first lets entries be removed during the loop.
			foreach(var key in new List<string>(TempDirectories.Keys))
			{
				CleanUpData(key);
			}

			DeleteMainTempDir();
		}

		private static void DeleteMainTempDir()
		{
			var mainTempDirPath = Path.Combine(Path.GetTempPath(), _mainTempDir);
			try
			{
				Directory.Delete(mainTempDirPath, true);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Console.WriteLine($"Error deleting directory {_mainTempDir}: {ex.Message}");
			}
		}
	}
}
