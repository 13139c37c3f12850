/*
 * Lists the paths of every file and subdirectory directly inside a directory.
 */
using System;

namespace DrasaZa
{
	/*! Files */
	public class Files
	{
		public Files()
		{
		}
		
		public static System.Array ChildrenAtPath(string path)
		{
			return System.IO.Directory.GetFileSystemEntries(path);
		}
	}
}
