/*
 * Round-trips property lists through the XML writer and the XML and binary readers, and checks how
 * malformed input is rejected. Binary input is built byte by byte with _BPlist, which lays out the
 * bplist00 header, the objects, a one-byte offset table and the 32-byte trailer. xUnit builds a
 * new instance for each test, so the constructor switches culture before every test and Dispose
 * restores the saved one after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace DrasaZa
{
	public class PListTests : IDisposable
	{
		static DateTime sWhen = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
		CultureInfo mCulture = CultureInfo.CurrentCulture;

		// Every plist is written and read under a culture with a comma for decimals and another calendar.
		public PListTests()
		{
			CultureInfo.CurrentCulture = new CultureInfo("ps-AF");
		}

		public void Dispose()
		{
			CultureInfo.CurrentCulture = mCulture;
		}

		[Fact]
		public void SerializesFormattedAndCompact()
		{
			Dictionary<string, object> plist = new Dictionary<string, object>();
			plist["name"] = "Bob & <Alice>";
			plist["count"] = 3;
			plist["on"] = true;
			plist["when"] = sWhen;
			plist["data"] = new byte[] { 1, 2, 3 };
			plist["list"] = new object[] { 1.5 };
			// Compact output has no whitespace, escapes &, < and >, writes dates in UTC with a Z,
			// data as Base64 (1, 2, 3 is AQID) and the real with a dot despite the comma culture;
			// keys appear in the order they were added.
			Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>name</key><string>Bob &amp; &lt;Alice&gt;</string>"
				+ "<key>count</key><integer>3</integer><key>on</key><true /><key>when</key><date>2026-01-02T03:04:05Z</date>"
				+ "<key>data</key><data>AQID</data><key>list</key><array><real>1.5</real></array></dict></plist>",
				PListSerialization.SerializeToString(plist, false));
			string formatted = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<plist version=\"1.0\">\r\n<array>\r\n\t<string>a</string>\r\n</array>\r\n</plist>\r\n";
			// Formatted output ends every line with CRLF and indents children of the root with a
			// tab, and the bytes carry no UTF-8 byte order mark.
			Assert.Equal(Encoding.UTF8.GetBytes(formatted), PListSerialization.SerializeToBytes(new List<string> { "a" }, true));
		}

		[Fact]
		public void ReadsXMLPlist()
		{
			string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n\t<key>name</key>\n\t<string>Bob</string>\n"
				+ "\t<key>count</key><integer>3</integer><key>ratio</key><real>1.5</real><key>on</key><true/>\n"
				+ "\t<key>when</key><date>2026-01-02T03:04:05Z</date><key>day</key><date>2026-01-02</date><key>data</key><data>AQID</data>\n"
				+ "\t<key>list</key><array><string>a</string></array>\n</dict>\n</plist>\n";
			Dictionary<string, object> dict = (Dictionary<string, object>)PListDeserialization.DeserializeXML(xml);
			Assert.Equal("Bob", dict["name"]);
			// The XML reader returns integers as long, reals as double, arrays as object[], and a
			// date with no time as midnight of that day.
			Assert.Equal(3L, dict["count"]);
			Assert.Equal(1.5, dict["ratio"]);
			Assert.Equal(true, dict["on"]);
			Assert.Equal(sWhen, dict["when"]);
			Assert.Equal(sWhen.Date, dict["day"]);
			Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])dict["data"]);
			Assert.Equal(new object[] { "a" }, (object[])dict["list"]);

			// A byte order mark before the XML is passed over.
			List<byte> bytes = new List<byte>(Encoding.UTF8.GetPreamble());
			bytes.AddRange(Encoding.UTF8.GetBytes(xml));
			Assert.Equal(PListSerialization.SerializeToString(dict, false),
				PListSerialization.SerializeToString(PListDeserialization.Deserialize(bytes.ToArray()), false));
		}

		[Fact]
		public void ReadsBinaryPlist()
		{
			// Binary dates are big-endian doubles of seconds since the Jan0101 reference; 0x33
			// marks a date of 2^3 = 8 bytes.
			byte[] seconds = _BigEndian(BitConverter.GetBytes((sWhen - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds));
			byte[] date = new byte[9];
			date[0] = 0x33;
			seconds.CopyTo(date, 1);
			// Object 0 is a dictionary of three pairs, keys referring to objects 1 to 3 and values
			// to 4 to 6; 0x54 is a four-byte ASCII string, 0x63 a three-character UTF-16 string,
			// 0xA2 an array of objects 7 and 8, 0x09 true and 0x10 a one-byte integer.
			byte[] plist = _BPlist(
				new byte[] { 0xD3, 1, 2, 3, 4, 5, 6 },
				new byte[] { 0x54, (byte)'n', (byte)'a', (byte)'m', (byte)'e' },
				new byte[] { 0x54, (byte)'w', (byte)'h', (byte)'e', (byte)'n' },
				new byte[] { 0x54, (byte)'l', (byte)'i', (byte)'s', (byte)'t' },
				new byte[] { 0x63, 0, (byte)'B', 0, (byte)'o', 0, (byte)'b' },
				date,
				new byte[] { 0xA2, 7, 8 },
				new byte[] { 0x09 },
				new byte[] { 0x10, 42 });
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			File.WriteAllBytes(path, plist);

			// The byte array, the file path and the format-sniffing Deserialize must all give the
			// same tree, built from Dictionary<object, object> and List<object> rather than the
			// XML reader's types.
			foreach (object root in new object[] { new BPlist(plist).RootObject(), new BPlist(path).RootObject(), PListDeserialization.Deserialize(plist) })
			{
				Dictionary<object, object> dict = (Dictionary<object, object>)root;
				Assert.Equal("Bob", dict["name"]);
				Assert.Equal(sWhen, dict["when"]);
				Assert.Equal(new List<object> { true, 42L }, (List<object>)dict["list"]);
			}
			File.Delete(path);

			// Two-byte references and integers past 32767 are unsigned: an array refers to the last of
			// 32770 objects, the integer 32768.
			byte[][] objects = new byte[32770][];
			// Read as unsigned big-endian, the reference 0x80 0x01 is 32769, the index of the last
			// object, and 0x11 0x80 0x00 is a two-byte integer of 32768.
			objects[0] = new byte[] { 0xA1, 0x80, 0x01 };
			for (int i = 1; i < objects.Length - 1; i++)
			{
				objects[i] = new byte[] { 0x08 };
			}
			objects[objects.Length - 1] = new byte[] { 0x11, 0x80, 0x00 };
			byte[] wide = _BPlist(objects);
			// The trailer's reference size becomes two bytes.
			wide[wide.Length - 25] = 2;
			Assert.Equal(new List<object> { 32768L }, (List<object>)new BPlist(wide).RootObject());
		}

		[Fact]
		public void RejectsMalformedPlists()
		{
			Exception badHeader = Assert.Throws<Exception>(() => new BPlist(Encoding.ASCII.GetBytes("bplist01 and more")));
			Assert.Equal("File is not bplist00", badHeader.Message);
			// An array that holds itself.
			Exception cycle = Assert.Throws<Exception>(() => new BPlist(_BPlist(new byte[] { 0xA1, 0 })));
			Assert.Equal("Invalid object reference", cycle.Message);
			// Deserialize turns the same reference error into null instead of an exception.
			Assert.Null(PListDeserialization.Deserialize(_BPlist(new byte[] { 0xA1, 0 })));

			Dictionary<int, string> intKeys = new Dictionary<int, string> { { 1, "a" } };
			Assert.Throws<Exception>(() => PListSerialization.SerializeToString(intKeys, false));
			// Without a plist root element the XML reader yields null.
			Assert.Null(PListDeserialization.DeserializeXML("<?xml version=\"1.0\"?><dict><key>a</key><string>b</string></dict>"));
		}

		/// <summary>
		/// Lays the objects out as a bplist00 with one-byte offsets and references, the first object
		/// at the top.
		/// </summary>
		private static byte[] _BPlist(params byte[][] objects)
		{
			List<byte> bytes = new List<byte>(Encoding.ASCII.GetBytes("bplist00"));
			List<byte> offsets = new List<byte>();
			foreach (byte[] obj in objects)
			{
				// The trailer declares one-byte offsets, so only the low byte of each object's
				// position is stored.
				offsets.Add((byte)bytes.Count);
				bytes.AddRange(obj);
			}
			long tableOffset = bytes.Count;
			bytes.AddRange(offsets);
			// Six unused bytes, offset size 1 and reference size 1, followed by object count, top
			// object index 0 and offset table position as big-endian 64-bit values.
			bytes.AddRange(new byte[] { 0, 0, 0, 0, 0, 0, 1, 1 });
			bytes.AddRange(_BigEndian(BitConverter.GetBytes((long)objects.Length)));
			bytes.AddRange(_BigEndian(BitConverter.GetBytes(0L)));
			bytes.AddRange(_BigEndian(BitConverter.GetBytes(tableOffset)));
			return bytes.ToArray();
		}

		private static byte[] _BigEndian(byte[] littleEndian)
		{
			Array.Reverse(littleEndian);
			return littleEndian;
		}
	}
}
