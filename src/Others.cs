/*
 * Holds standalone static helpers: conversions between DateTime and whole seconds counted from two
 * fixed UTC epochs, a coarse bucketing of the Windows major version, a linear search of an object
 * array, and parsers that turn hexadecimal text into Int64 or Int32. The only shared state is the
 * two epoch fields, which the conversion methods read.
 */
using System;

namespace DrasaZa
{
	/*! Miscellaneous */
	public class Others
	{
		public static DateTime unixEpoch = DateTime.SpecifyKind(new DateTime(1970,1,1,0,0,0),DateTimeKind.Utc);
		public static DateTime jan0101Epoch = DateTime.SpecifyKind(new DateTime(2001,1,1,0,0,0),DateTimeKind.Utc);

		public static long UnixEpochDateForDateTime(DateTime dateTime)
		{
			// Subtract works on raw ticks whatever the Kind, so a local-time input is measured as
			// if it were UTC; the cast truncates toward zero, so 90.9 seconds after the epoch
			// gives 90.
			return (long)dateTime.Subtract(unixEpoch).TotalSeconds;
		}
		
		public static DateTime DateTimeForUnixEpochDate(double secondsSinceEpoch)
		{
			return unixEpoch.AddSeconds(secondsSinceEpoch);
		}
		
		public static long Jan0101EpochDateForDateTime(DateTime dateTime)
		{
			return (long)dateTime.Subtract(jan0101Epoch).TotalSeconds;
		}
		
		public static DateTime DateTimeForJan0101Epoch(double secondsSinceEpoch)
		{
			return jan0101Epoch.AddSeconds(secondsSinceEpoch);
		}
		
		public enum SMOSVersions
		{
			SMWindowsXP,
			SMWindowsVista,
			SMWindows7
		}

		public static SMOSVersions SMOSVersion()
		{
			OperatingSystem osInfo = Environment.OSVersion;
			// Major version 5 maps to XP, 6 to Vista, and every other value to SMWindows7.
			if (osInfo.Version.Major == 5)
			{
				return SMOSVersions.SMWindowsXP;
			}
			else if (osInfo.Version.Major == 6)
			{
				return SMOSVersions.SMWindowsVista;
			}
			else
			{
				return SMOSVersions.SMWindows7;
			}
		}
		
		public static bool ArrayContains(object[] array, object target)
		{
			foreach (object o in array)
			{
				// Each element's Equals is called, so the array must not hold null.
				if (o.Equals(target))
				{
					return true;
				}
			}
			return false;
		}

		public static long HexStringToInt64(string hexStr)
		{
			// Sixteen hex digits are the most a 64-bit value can hold; the empty string passes
			// this check and returns 0.
			if (hexStr.Length > 16)
			{
				throw new OverflowException(String.Format("The hex string {0}, is too long to fit in Int64", hexStr));
			}
			long ret = 0;
			char[] digits = hexStr.ToCharArray();
			foreach (char digit in digits)
			{
				char val = digit;
				if ((val >= '0') && (val <= '9'))
				{
					val = (char)(val - '0');
				}
				else if ((val >= 'a') && (val <= 'f'))
				{
					val = (char)(10 + val - 'a');
				}
				else if ((val >= 'A') && (val <= 'F'))
				{
					val = (char)(10 + val - 'A');
				}
				else
				{
					throw (new Exception("Invalid Value in Hex field"));
				}
				// Digits are accumulated most significant first, so "1F" gives 1*16 + 15 = 31.
				ret *= 16;
				ret += val;
			}
			return ret;
		}
		
		public static Int32 HexStringToInt32(string hexStr)
		{
			if (hexStr.Length > 8)
			{
				throw new OverflowException(String.Format("The hex string {0}, is too long to fit in Int32", hexStr));
			}
			Int32 ret = 0;
			char[] digits = hexStr.ToCharArray();
			foreach (char digit in digits)
			{
				char val = digit;
				if ((val >= '0') && (val <= '9'))
				{
					val = (char)(val - '0');
				}
				else if ((val >= 'a') && (val <= 'f'))
				{
					val = (char)(10 + val - 'a');
				}
				else if ((val >= 'A') && (val <= 'F'))
				{
					val = (char)(10 + val - 'A');
				}
				else
				{
					throw (new Exception("Invalid Value in Hex field"));
				}
				ret *= 16;
				ret += val;
			}
			return ret;
		}
	}
}
