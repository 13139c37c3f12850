/*
 * Exercises the INI reader, recursive file sizing, folder listing, the string builders and the
 * date, hex, array and OS-version helpers. Each test that touches disk gets its own fresh
 * temporary folder from _NewFolder, so tests share no files.
 */
using System;
using System.IO;
using Xunit;

namespace DrasaZa
{
	public class HelperTests
	{
		[Fact]
		public void ReadsINIFile()
		{
			string folder = _NewFolder();
			string path = Path.Combine(folder, "settings.ini");
			File.WriteAllText(path, "top=1\n[main]\ntitle = \"Bob's files\"\nkey=value ; comment\na\\=b=c\n");
			INIFile ini = new INIFile();
			Assert.True(ini.InitWithPath(path));
			Assert.True(ini.HasSection("main"));
			Assert.False(ini.HasSection("other"));
			Assert.Equal("1", ini.ValueForKeyInSection("top", INIFile.NoSectionSectionName));
			Assert.Equal("Bob's files", ini.ValueForKeyInSection("title", "main"));
			Assert.Equal("value", ini.ValueForKeyInSection("key", "main"));
			// An escaped = belongs to the key.
			Assert.Equal("c", ini.ValueForKeyInSection(@"a\=b", "main"));
			Assert.Null(ini.ValueForKeyInSection("missing", "main"));
			// A path with no file makes InitWithPath return false rather than throw.
			Assert.False(new INIFile().InitWithPath(Path.Combine(folder, "missing.ini")));
		}

		[Fact]
		public void SizesFileAndFolderTree()
		{
			string folder = _NewFolder();
			File.WriteAllBytes(Path.Combine(folder, "a"), new byte[3]);
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllBytes(Path.Combine(folder, "sub", "b"), new byte[5]);
			// The total descends into subfolders: 3 bytes in a plus 5 in sub/b gives 8, while a
			// file path gives just its own length.
			Assert.Equal(8, FileSizer.SizeForPath(folder));
			Assert.Equal(3, FileSizer.SizeForPath(Path.Combine(folder, "a")));
		}

		[Fact]
		public void ListsChildrenOfFolder()
		{
			string folder = _NewFolder();
			File.WriteAllText(Path.Combine(folder, "a.txt"), "x");
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			string[] children = (string[])Files.ChildrenAtPath(folder);
			// Children come back as full paths, one level deep, in no promised order, so they are
			// sorted before comparing.
			Array.Sort(children);
			Assert.Equal(new[] { Path.Combine(folder, "a.txt"), Path.Combine(folder, "sub") }, children);
		}

		[Fact]
		public void BuildsStrings()
		{
			// The second string is added count times: c with ab prepended twice is ababc, and with
			// it appended twice is cabab.
			Assert.Equal("ababc", Strings.StringByPrependingString("c", "ab", 2));
			Assert.Equal("cabab", Strings.StringByAppendingString("c", "ab", 2));
			Assert.Equal("c", Strings.LastComponentWithDelimiter("a/b/c", "/"));
			Assert.Equal("x", Strings.StringByDeletingPrefix("pre-x", "pre-"));
			string folder = _NewFolder();
			File.WriteAllText(Path.Combine(folder, "a.txt"), "x");
			Assert.Equal("x", File.ReadAllText(Strings.StringByAppendingPathComponent(folder, "a.txt")));
		}

		[Fact]
		public void ConvertsDatesAndHex()
		{
			DateTime jan0101 = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The Unix epoch and the Jan0101 epoch are 978307200 seconds apart, and one day past
			// the latter is 86400 seconds.
			Assert.Equal(978307200L, Others.UnixEpochDateForDateTime(jan0101));
			Assert.Equal(jan0101, Others.DateTimeForUnixEpochDate(978307200));
			Assert.Equal(86400L, Others.Jan0101EpochDateForDateTime(jan0101.AddDays(1)));
			Assert.Equal(jan0101.AddDays(1), Others.DateTimeForJan0101Epoch(86400));
			Assert.Equal(31, Others.HexStringToInt32("1F"));
			// Eight hex digits fill all 32 bits, so FFFFFFFF reads as -1; one digit more than the
			// type holds throws OverflowException.
			Assert.Equal(-1, Others.HexStringToInt32("FFFFFFFF"));
			Assert.Equal(long.MaxValue, Others.HexStringToInt64("7fffffffffffffff"));
			Assert.Throws<OverflowException>(() => Others.HexStringToInt32("123456789"));
			Assert.Throws<OverflowException>(() => Others.HexStringToInt64("12345678901234567"));
			Assert.True(Others.ArrayContains(new object[] { "a", 1 }, 1));
			Assert.False(Others.ArrayContains(new object[] { "a", 1 }, "b"));
			int major = Environment.OSVersion.Version.Major;
			Assert.Equal(major == 5 ? Others.SMOSVersions.SMWindowsXP : major == 6 ? Others.SMOSVersions.SMWindowsVista : Others.SMOSVersions.SMWindows7,
				Others.SMOSVersion());
		}

		private static string _NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}
	}
}
