/*
 * Turns plist bytes into plain .NET objects: strings, booleans, numbers, DateTime, byte arrays,
 * object arrays and dictionaries. Deserialize first reads the bytes as UTF-8 XML and, when that
 * yields null or throws, hands them to BPlist instead. The XML path walks one forward-only
 * XmlReader: AdvanceReader skips to the next meaningful node, and each reading helper expects the
 * reader on its own element and leaves it on the node that follows, which lets
 * _DeserializeCurrentNode recurse through dictionaries and arrays. Structural problems are thrown
 * as exceptions and caught at the top, so callers of Deserialize get an object or null.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace DrasaZa
{
	/*! PListDeserialization
	 * Deserialize PList objects from their xml format
	 */
	public class PListDeserialization
	{
		public static object Deserialize(byte[] plistBytes)
		{
			object obj = null;
			string plistString = null;
			try
			{
				plistString = Encoding.UTF8.GetString(plistBytes);
				if (plistString != null)
				{
					// A null result, as for text that begins with "bplist", falls through to the
					// binary attempt below.
					obj = DeserializeXML(plistString);
					if (obj != null)
					{
						return obj;
					}
				}
			}
			catch
			{
			}
			
			BPlist bplist;
			try
			{
				bplist = new BPlist(plistBytes);
				if (bplist != null)
				{
					return bplist.RootObject();
				}
			}
			catch
			{
			}
				
			return null;

		}
		
		public static object DeserializeXML(string plistString)
		{
			object plistObject = null;

			XmlReaderSettings settings = new XmlReaderSettings();
			// With a null resolver the reader fetches no external resources; whitespace nodes are
			// kept so string contents can preserve them.
			settings.XmlResolver = null;
			settings.IgnoreWhitespace = false;

			try
			{
				if (plistString.StartsWith("bplist",true,null))
				{
					//Binary plist, we won't deserialize that with this method
					return null;
				}
				//Some folks want to start their plist files with a BOM, strip off any preceding data here
				plistString = plistString.Substring(plistString.IndexOf("<plist"));
				// The cut above drops everything before the first "<plist", including a byte-order
				// mark, the XML declaration and any DOCTYPE; with no "<plist" at all,
				// Substring(-1) throws and the catch below logs it.
				XmlReader reader = XmlReader.Create(new StringReader(plistString), settings);
			
				if (!_DeserializeHeader(reader))
				{
					return null;
				}
			
				if (!_DeserializePlistElement(reader))
				{
					return null;
				}
	
				plistObject = _DeserializeCurrentNode(reader);
			}
			catch (Exception e)
			{
				SMLogging.Log("Error deserializing {0}: {1}",plistString, e);
			}

			return plistObject;
		}

		private static bool AdvanceReader(XmlReader reader, bool ignoreWhitespace)
		{
			while (true)
			{
				if (!reader.Read())
				{
					return false;
				}

				// Comments, processing instructions and, when asked, whitespace are skipped; false
				// means the document ran out.
				if (reader.NodeType == XmlNodeType.Element ||
				    reader.NodeType == XmlNodeType.EndElement ||
				    reader.NodeType == XmlNodeType.Text ||
				    ((!ignoreWhitespace) && (reader.NodeType == XmlNodeType.Whitespace))
				    || reader.NodeType == XmlNodeType.XmlDeclaration)
				{
					break;
				}
			}

			return true;
		}

		private static bool _DeserializeHeader(XmlReader reader)
		{
			while (AdvanceReader(reader, true))
			{
				// The XML declaration is named "xml", so the loop passes it and stops at the first
				// node named plist.
				if (reader.Name.Equals("plist"))
				{
					return true;
				}
			}
			return false;	
		}

		private static bool _DeserializePlistElement(XmlReader reader)
		{
			if (!reader.Name.Equals("plist"))
			{
				return false;
			}
			// Moves from the plist start tag to its first child, the root value.
			if (!AdvanceReader(reader, true))
			{
				return false;
			}
			return true;
		}

		private static object _DeserializeCurrentNode(XmlReader reader)
		{
			string type = reader.LocalName;
			object currentObject = null;
			bool emptyElement = reader.IsEmptyElement;
			// Only a non-empty string keeps whitespace nodes, so "<string>  </string>" reads as
			// two spaces rather than "".
			bool advanceIgnoreWhitespace = emptyElement || !type.Equals("string");
			// The start tag is consumed before the switch, so each case begins on the element's
			// content or end tag, or, for an empty element, on whatever follows it.
			if (!AdvanceReader(reader, advanceIgnoreWhitespace))
			{
				return null;
			}

			switch (type)
			{
				case "dict":
					if (emptyElement)
					{
						currentObject = new Dictionary<object, object>();
						break;
					}
					currentObject = _DeserializeDictionary(reader);
					break;

				case "array":
					if (emptyElement)
					{
						currentObject = new Object[0];
						break;
					}
					currentObject = _DeserializeArray(reader);
					break;

				case "string":
					if (emptyElement)
					{
						currentObject = "";
						break;
					}
					if (!reader.NodeType.Equals(XmlNodeType.EndElement))
					{
						currentObject = reader.ReadContentAsString();
					}
					else
					{
						currentObject = "";
					}
					if (!_CloseNodeWithType(reader, type))
					{
						throw new Exception(string.Format("bad closure for type: {0}", type));
					}
					break;

				// "<true/>" and "<false/>" are empty, so the advance above already moved past them
				// and no closing step is needed.
				case "true":
					currentObject = true;
					break;

				case "false":
					currentObject = false;
					break;

				case "data":
					if (emptyElement)
					{
						currentObject = new Byte[0];
						break;
					}
					currentObject = _DeserializeData(reader);
					break;

				case "date":
					if (emptyElement)
					{
						currentObject = new DateTime();
						break;
					}
					currentObject = _ReadContentAsDate(reader);
					if (!_CloseNodeWithType(reader, type))
					{
						throw new Exception(string.Format("bad closure for type: {0}", type));
					}
					break;

				case "real":
					if (emptyElement)
					{
						currentObject = 0.0;
						break;
					}
					// ReadContentAsDouble and ReadContentAsLong use XML Schema number syntax,
					// independent of the current culture.
					currentObject = reader.ReadContentAsDouble();
					if (!_CloseNodeWithType(reader, type))
					{
						throw new Exception(string.Format("bad closure for type: {0}", type));
					}
					break;

				case "integer":
					if (emptyElement)
					{
						currentObject = 0;
						break;
					}
					currentObject = reader.ReadContentAsLong();
					if (!_CloseNodeWithType(reader, type))
					{
						throw new Exception(string.Format("bad closure for type: {0}", type));
					}
					break;

				default:
					throw new Exception(string.Format("unsupported type: {0}", type));
			}
			return currentObject;
		}

		private static bool _CloseNodeWithType(XmlReader reader, string type)
		{
			// Returns false without moving when the reader is not on the matching end tag, which
			// lets the dictionary and array loops use it as a test for their own end.
			if (!reader.NodeType.Equals(XmlNodeType.EndElement))
			{
				return false;
			}
			if (!reader.Name.Equals(type))
			{
				return false;
			}
			if (!AdvanceReader(reader, true))
			{
				return false;
			}
			return true;
		}

		private static object _DeserializeDictionary(XmlReader reader)
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();
			string key;
			object value;

			while (true)
			{
				// Each pass reads a key element and then its value; a repeated key keeps the later
				// value.
				if (_CloseNodeWithType(reader, "dict"))
				{
					break;
				}
				key = _ReadKeyString(reader);
				if (key == null)
				{
					throw new Exception("nil key error");
				}
				// Null here only comes from the reader running out, so it is treated as a
				// truncated document.
				value = _DeserializeCurrentNode(reader);
				if (value == null)
				{
					throw new Exception("nil object for key error");
				}
				dict[key] = value;
			}
			return dict;
		}

		private static string _ReadKeyString(XmlReader reader)
		{
			string str = "";
			bool emptyElement = reader.IsEmptyElement;
			if (!reader.Name.Equals("key"))
			{
				throw new Exception("expected key element");
			}
			if (emptyElement)
			{
				AdvanceReader(reader, true);
				return str;
			}
			// Whitespace is kept, so "<key> a </key>" yields " a "; the reader expands entity
			// references, so "&amp;" arrives as "&".
			while (AdvanceReader(reader, false))
			{
				if (reader.NodeType.Equals(XmlNodeType.EndElement))
				{
					break;
				}
				if (!reader.NodeType.Equals(XmlNodeType.Text) && !reader.NodeType.Equals(XmlNodeType.Whitespace))
				{
					throw new Exception("unexpected element while parsing key");
				}
				if (reader.Value != null)
				{
					str += reader.Value;
				}
			}
			// The loop stops on the key's end tag; closing it leaves the reader on the value
			// element.
			if (!_CloseNodeWithType(reader, "key"))
			{
				throw new Exception(string.Format("bad closure near key '{0}'", str));
			}
			return str;
		}

		private static object _DeserializeArray(XmlReader reader)
		{
			List<object> list = new List<object>();

			while (true)
			{
				if (_CloseNodeWithType(reader, "array"))
				{
					break;
				}
				object obj = _DeserializeCurrentNode(reader);
				if (obj == null)
				{
					throw new Exception(string.Format("nil object for array[{0}]", list.Count));
				}
				list.Add(obj);
			}
			return list.ToArray();
		}

		private static object _ReadContentAsDate(XmlReader reader)
		{
			DateTime dateTime;
			if (reader.Value != null)
			{
				// The text is parsed with the invariant culture and adjusted to UTC.
				dateTime = DateTime.Parse(reader.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			}
			else
			{
				double secondsSinceEpoch = Convert.ToDouble(reader.Value);
				dateTime = Others.DateTimeForUnixEpochDate(secondsSinceEpoch);
			}
			// Moves from the text node to the date's end tag, which the caller then closes.
			if (!AdvanceReader(reader, true))
			{
				throw new Exception("truncation near date element");
			}
			return dateTime;
		}

		private static object _DeserializeData(XmlReader reader)
		{
			MemoryStream memStream = new MemoryStream();
			int bytesRead;
			byte[] buffer = new byte[512];
			// ReadContentAsBase64 decodes in 512-byte chunks and returns 0 once the text is used
			// up, leaving the reader on the end tag.
			while ((bytesRead = reader.ReadContentAsBase64(buffer, 0, buffer.Length)) > 0)
			{
				memStream.Write(buffer, 0, bytesRead);
			}
			if (!_CloseNodeWithType(reader, "data"))
			{
				throw new Exception("truncation near data element");
			}
			return memStream.ToArray();	
		}
	}
}
