using System.IO;

namespace DrasaZa
{
	/*! FileSizer
	 * This is for a client who basically wants the equivalent of `du`
	 */
	public class FileSizer
	{
		public static long SizeForPath(string path)
		{
			//Are we a directory or a file?
			long size = 0;
			// A path that is neither a directory nor an existing file is logged and counts as 0.
			if (!Directory.Exists(path))
			{
				try
				{
					FileInfo fi = new FileInfo(path);
					return fi.Length;
				}
				catch
				{
					SMLogging.Log("Failed to size {0}",path);
					return 0;
				}
			}
			
			DirectoryInfo d = new DirectoryInfo(path);
			
			// If any call fails, such as access being denied, the rest of this directory is
			// skipped and the partial sum is returned.
			try
			{
				foreach (DirectoryInfo dir in d.GetDirectories())
				{
					//Recursively get sizes
					size += SizeForPath(path + @"\" + dir.Name);
				}	
		
				//We have directories, and their sizes. We might also have files that have weird paths we need
				//to take into account
				foreach (FileInfo file in d.GetFiles())
				{
					size += file.Length;
				}
			}
			catch
			{
				SMLogging.Log("Failed to size {0}",path);
			}
			
			return size;
		}
	}
}
