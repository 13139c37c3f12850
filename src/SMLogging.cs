using System;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace DrasaZa
{
	/*! SMLogging
	 * Clients include Analytics. This is what allows us to easily figure out which level of logging we're doing
	 */
	public class SMLogging
	{
		public enum LogLevel : int
		{
			NotSet = -1,
			Default,
			Verbose,
			Everything
		}
		
		private static bool sJustOutput = false;
		private static FileStream sLogStream = null;
		private static string sLogPath = Environment.ExpandEnvironmentVariables(@"%TEMP%\SystemMigration.log");
		private static LogLevel sLogLevel = LogLevel.NotSet;

		/// <summary>
		/// The file is opened once and then reused. FileShare.ReadWrite lets others read the log
		/// while it is held open.
		/// </summary>
		private static FileStream LogStream()
		{
			if (sLogStream == null)
			{
				if (File.Exists(sLogPath))
				{
					if (!_PurgeLargeLog())
					{
						sLogStream = File.Open(sLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					}
					else
					{
						//Create a new file
						sLogStream = File.Open(sLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
					}
				}
				else
				{
					sLogStream = File.Open(sLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				}
			}
			return sLogStream;
		}

		private static bool _PurgeLargeLog()
		{
			bool purged = false;
			try
			{
				FileInfo fileInfo = new FileInfo(sLogPath);
				// A log over 10,000,000 bytes is replaced by a new one. purged is set before
				// Delete runs, so if the delete fails, Create truncates the file instead.
				if (purged = (fileInfo.Length > 10000000))
				{		
					File.Delete(sLogPath);	
				}	
			}
			catch
			{	
			}
			return purged;
		}
		
		public static LogLevel CurrentLogLevel()
		{
			if (sLogLevel == LogLevel.NotSet)
			{
				try
				{	
					//See if we are supposed to be logging inordinate amounts of debug messages
					RegistryKey migrationKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Apple Inc.\Migration", false);
					// A missing key throws on null and falls back to Default. The value must be an
					// integer. It is read once and cached for the life of the process.
					sLogLevel = (LogLevel)migrationKey.GetValue("LogLevel", LogLevel.Default);
				}
				catch
				{
					sLogLevel = LogLevel.Default;
				}
			}
			return sLogLevel;
		}
		
		public static void Log(string formatString, params object[] args)
		{
			Log(LogLevel.Default, formatString, args);
		}
		
		public static void LogV(string formatString, params object[] args)
		{
			Log(LogLevel.Verbose, formatString, args);	
		}
		
		public static void LogE(string formatString, params object[] args)
		{
			Log(LogLevel.Everything, formatString, args);
		}
		
		public static void Log(LogLevel level, string formatString, params object[] args)
		{
			// A message is written only when its level is at or below the current one. For
			// example, at Verbose, Log and LogV write but LogE does not.
			if (level > CurrentLogLevel())
			{
				return;
			}
			string finalString = "";
			// The timestamp is added to the template before the args are applied, so {0} in the
			// caller's template still means its first argument.
			formatString = string.Format("{0} {1}: {2}\r\n", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString(), formatString);
			try
			{
				if (args != null)
				{
					finalString = string.Format(formatString, args);
				}
				else
				{
					finalString = formatString;
				}
			}
			catch
			{
				//We don't want to crash when faced with a poor format string
				finalString = string.Format("Bad log format: {0}", formatString);
			}

			if (sJustOutput)
			{
				System.Console.WriteLine(finalString);
				return;
			}
			
			byte[] bytes;
			try
			{
				bytes = UTF8Encoding.UTF8.GetBytes(finalString);
				LogStream().Write(bytes, 0, bytes.Length);
				LogStream().Flush();
			}
			catch
			{
				// Write failures are dropped silently.
				return;
			}
		}
		
		//Used when we need to wrap up the logs, zip them, upload them, or something
		public static string _BorrowLogAndPath()
		{
			//Close our log, and return a path for any borrowers of the log
			LogStream().Close();
			// Clearing the field makes the next Log reopen the file, appending to it or purging it
			// as usual.
			sLogStream = null;
			return sLogPath;
		}
	}
}
