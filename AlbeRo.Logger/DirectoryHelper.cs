/*
 * Static file-system helpers for the logger: they turn text into a single valid file or folder
 * name, delete the oldest files matching a pattern once more than a set count exist, and find the
 * newest matching file. Both file searches sort FileInfo arrays by last-write time using the two
 * nested comparers. Deletion sorts ascending, and the newest-file search sorts descending.
 */
using System;
using System.IO;

namespace AlbeRo.Logger
{
	/// <summary>
	/// Helpful utilities for directories (folders)
	/// </summary>
	public class DirectoryHelper
	{
		/// <summary>
		/// This class is 'static' and does not need to be instantiated.
		/// </summary>
		private DirectoryHelper()
		{
		}
		
		/// <summary>
		/// This removes invalid characters from Directory and File names.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static string MakeValidFilename(string name)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				name = name.Replace(c, '-');
			}

			//Workaround: GetInvalidFileNameChars doesn't cover these on every platform.
			name = name.Replace('?', '-');
			// Slashes of both kinds are replaced as well, so the result is a single name
			// component. For example, "logs/run?1" becomes "logs-run-1". A null name throws at the
			// first Replace call.
			name = name.Replace('*', '-');
			name = name.Replace('/', '-');
			name = name.Replace('\\', '-');
			
			return name;
		}
		
		/// <summary>
		/// This deletes files from a folder if there are too many.
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="filePattern"></param>
		/// <param name="maxFiles"></param>
		/// <returns></returns>
		public static int TrimOldFiles(DirectoryInfo folder, string filePattern, int maxFiles)
		{
			if (!folder.Exists)
			{
				return 0;
			}
			
			// After this sort the oldest files come first, so the loop deletes from the front and
			// the newest maxFiles survive.
			FileInfo[] files = folder.GetFiles(filePattern);
			Array.Sort(files, new CompareFileInfoDatesAscending());
			
			int numDeletes = 0;
			// The loop runs files.Length - maxFiles times. With 130 matches and maxFiles 125 it
			// runs for i = 0..4 and deletes five files. With maxFiles or fewer matches the bound
			// is zero or negative, so nothing is deleted. An exception from Delete leaves the
			// method.
			for (int i = 0; i < files.Length - maxFiles; ++i)
			{
				files[i].Delete();
				numDeletes++;
			}
			
			return numDeletes;
		}
		
		/// <summary>
		/// Given a file pattern (such as "*.xml"), it returns the most recent file of 
		/// a folder with that pattern.
		/// </summary>
		/// <param name="directory">the directory to search.</param>
		/// <param name="pattern">the pattern (like "*.txt") for matching names.</param>
		/// <returns></returns>
		public static string GetMostRecentFile(string directory, string pattern)
		{
			if (!Directory.Exists(directory))
			{
				return null;
			}
			
			DirectoryInfo info = new DirectoryInfo(directory);
			FileInfo[] files = info.GetFiles(pattern);
			
			if (files.Length < 1)
			{
				// A null result means either that the folder is missing or that no file matches,
				// and the caller cannot tell which.
				return null;
			}
			
			// Sort in descending order
			Array.Sort(files, new CompareFileInfoDatesDescending());
			
			return files[0].FullName;
		}
		
		/// <summary>
		/// used internally for comparing dates on files.
		/// </summary>
		public class CompareFileInfoDatesAscending : System.Collections.IComparer
		{
			/// <summary>
			/// compares two FileInfo objects by date last written.
			/// </summary>
			/// <param name="o1">The FileInfo to compare.</param>
			/// <param name="o2">The FileInfo to compare.</param>
			/// <returns></returns>
			public int Compare(object o1, object o2)
			{
				FileInfo d1 = (FileInfo)o1;
				FileInfo d2 = (FileInfo)o2;
				
				// Returns a negative value when o1 was written earlier, so the oldest file sorts
				// first. Any argument that is not a FileInfo fails the cast.
				return DateTime.Compare(d1.LastWriteTime, d2.LastWriteTime);
			}
		}
		
		/// <summary>
		/// compares dates on files, backwards.
		/// </summary>
		public class CompareFileInfoDatesDescending : System.Collections.IComparer
		{
			/// <summary>
			/// compares dates of files. but starts with end date first...
			/// </summary>
			/// <param name="o1"></param>
			/// <param name="o2"></param>
			/// <returns></returns>
			public int Compare(object o1, object o2)
			{
				FileInfo d1 = (FileInfo)o1;
				FileInfo d2 = (FileInfo)o2;
				
				// The arguments are swapped compared with the ascending comparer, so the most
				// recently written file sorts first.
				return DateTime.Compare(d2.LastWriteTime, d1.LastWriteTime);
			}
		}
	}
}
