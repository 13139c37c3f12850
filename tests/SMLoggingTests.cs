using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The log level is cached for the whole process, and the log file is shared, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrasaZa
{
	public class SMLoggingTests
	{
		[Fact]
		public void LogsAtRegistryLevel()
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Apple Inc.\Migration");
			key.SetValue("LogLevel", (int)SMLogging.LogLevel.Verbose);
			// Earlier tests may have logged already, so the cached level is made to be read again.
			FieldInfo cachedLevel = typeof(SMLogging).GetField("sLogLevel", BindingFlags.NonPublic | BindingFlags.Static);
			cachedLevel.SetValue(null, SMLogging.LogLevel.NotSet);
			try
			{
				string marker = Guid.NewGuid().ToString();
				Assert.Equal(SMLogging.LogLevel.Verbose, SMLogging.CurrentLogLevel());
				SMLogging.Log("{0} default", marker);
				SMLogging.LogV("{0} verbose", marker);
				SMLogging.LogE("{0} everything", marker);
				string log = File.ReadAllText(SMLogging._BorrowLogAndPath());
				Assert.Contains(marker + " default", log);
				Assert.Contains(marker + " verbose", log);
				Assert.DoesNotContain(marker + " everything", log);
			}
			finally
			{
				key.DeleteValue("LogLevel");
				key.Close();
				cachedLevel.SetValue(null, SMLogging.LogLevel.NotSet);
			}
		}
	}
}
