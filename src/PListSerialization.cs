/*
 * Writes an object graph as XML plist text, the mirror of the reader in PListDeserialization.
 * SerializeToString emits the XML declaration, the plist start tag, the value and the closing tag;
 * _Serialize picks an element by runtime type and recurses through the array and dictionary
 * writers. An indent level of -1 means compact output with no line breaks; any other level adds a
 * CRLF after each fragment and nests children one level deeper. Every fragment goes through
 * _FormatStringWithLevel, and text content through _EntityReferencedString. Unsupported values and
 * null are logged and contribute nothing.
 */
using System;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

namespace DrasaZa
{
	/*! PListSerialization 
	 * Serializing objects into PList format
	*/
	public class PListSerialization
	{
		public static byte[] SerializeToBytes(object objectToSerialize, bool format)
		{
			string plistString = SerializeToString(objectToSerialize, format);
			// The bytes are UTF-8 to match the encoding named in the XML declaration.
			byte[] plistBytes = Encoding.UTF8.GetBytes(plistString);
			return plistBytes;
		}

		public static string SerializeToString(object objectToSerialize, bool format)
		{
			// format false gives -1, which every writer passes down unchanged instead of
			// incrementing.
			int indentLevel = format ? 0 : -1;
			string plistString = _FormatStringWithLevel(xmlHeader, null, indentLevel);
			plistString += _FormatStringWithLevel(plistHeader, null, indentLevel);
			plistString += _Serialize(objectToSerialize, indentLevel);
			plistString += _FormatStringWithLevel(trailer, null, indentLevel);
			return plistString;
		}
		
		public static string _Serialize(object objectToSerialize, int indentLevel)
		{
			string textString = "";
			
			// Order matters: byte[] must be caught before the list branch, and dictionaries before
			// the general ICollection branch, or they would be written as arrays.
			if (objectToSerialize is DateTime)
			{
				textString += _SerializeDateTime((DateTime)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is Byte[])
			{
				textString += _SerializeData((Byte[])objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is IList && objectToSerialize is ICollection)
			{
				IList list = objectToSerialize as IList;
				Object[] objArray = new Object[list.Count];
				// Copying into object[] lets lists of any element type go through the same array
				// writer.
				list.CopyTo(objArray,0);
				textString += _SerializeArray(objArray, indentLevel);
			}
			else if (objectToSerialize is Array)
			{
				textString += _SerializeArray((Array)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is String)
			{
				textString += _SerializeString((string)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is double)
			{
				textString += _SerializeReal((double)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is long)
			{
				textString += _SerializeLong((long)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is ulong)
			{
				textString += _SerializeULong((ulong)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is short)
			{
				textString += _SerializeShort((short)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is ushort)
			{
				textString += _SerializeUShort((ushort)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is uint)
			{
				textString += _SerializeUInt((uint)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is int)
			{
				//We inflate the int to make it a long
				long l = (int)objectToSerialize;
				// An int is widened to long and written as an integer element; float, decimal,
				// byte and other unlisted types fall through to the log branch below.
				textString += _SerializeLong(l,indentLevel);
			}
			else if (objectToSerialize is bool)
			{
				textString += _SerializeBool((bool)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is IDictionary && objectToSerialize is ICollection)
			{
				// A generic Dictionary implements IDictionary, so it lands here and is written by
				// the IDictionary overload, since the cast fixes which overload is chosen.
				textString += _SerializeDictionary((IDictionary)objectToSerialize,indentLevel);
			}
			else if (objectToSerialize is ICollection)
			{
				ICollection col = objectToSerialize as ICollection;
				Object[] objArray = new Object[col.Count];
				col.CopyTo(objArray,0);
				textString += _SerializeArray(objArray, indentLevel);
			}
			else if (objectToSerialize != null)
			{
				// Nothing is emitted for such values, so an array holding one simply ends up with
				// fewer elements.
				SMLogging.Log("PListSerialization: Could not serialize object of type: {0}", objectToSerialize.GetType().ToString());
			}
			else
			{
				SMLogging.Log("PListSerialization: Could not serialize NULL object!");
			}
			
			return textString;
		}
		
		private static string _SerializeArray(Array theArray, int indentLevel)
		{
			// Children are written one level deeper, except in compact mode where -1 stays -1.
			int subLevel = indentLevel == (-1) ? (-1) : indentLevel + 1;
			String arrayString = _FormatStringWithLevel("<array>", null, indentLevel);
			foreach (object obj in theArray)
			{
				arrayString += _Serialize(obj,subLevel);
			}
			arrayString += _FormatStringWithLevel("</array>", null, indentLevel);
			return arrayString;
		}
		
		
		private static string _SerializeDateTime(DateTime dateTime, int indentLevel)
		{
			//UTC
			if (dateTime.Kind != DateTimeKind.Utc)
			{
				// ToUniversalTime treats Unspecified as local time; the format below drops
				// fractional seconds and always appends Z.
				dateTime = dateTime.ToUniversalTime();
			}
			string dateString = dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
			return _FormatStringWithLevel("<date>{0}</date>", dateString, indentLevel);
		}
		
		private static string _SerializeData(byte[] data, int indentLevel)
		{
			String dataString = _FormatStringWithLevel("<data>", null, indentLevel);
			String rawString = Convert.ToBase64String(data);
			if (indentLevel == -1)
			{
				dataString += rawString;
			}
			else
			{
				// In formatted mode the base64 text is split into 60-character lines at the tags'
				// own indent; 100 bytes give 136 characters, written as lines of 60, 60 and 16.
				int lineLength = 60;
				int length = rawString.Length;
				for (int position = 0; position < length; position += lineLength)
				{
					int amountToGrab = lineLength;
					if ((amountToGrab + position) > length)
					{
						amountToGrab = length - position;
					}
					string rawSegment = rawString.Substring(position, amountToGrab);
					dataString += _FormatStringWithLevel("{0}", rawSegment, indentLevel);
				}
			}
			dataString += _FormatStringWithLevel("</data>", null, indentLevel);
			return dataString;
		}
		
		private static string _SerializeLong(long theLong, int indentLevel) 
		{
			return _FormatStringWithLevel("<integer>{0}</integer>", theLong, indentLevel);
		}
		
		private static string _SerializeULong(ulong theLong, int indentLevel) 
		{
			return _FormatStringWithLevel("<integer>{0}</integer>", theLong, indentLevel);
		}
		
		private static string _SerializeShort(short theShort, int indentLevel) 
		{
			return _FormatStringWithLevel("<integer>{0}</integer>", theShort, indentLevel);
		}
		
		private static string _SerializeUShort(ushort theShort, int indentLevel) 
		{
			return _FormatStringWithLevel("<integer>{0}</integer>", theShort, indentLevel);
		}
		
		private static string _SerializeUInt(uint theInt, int indentLevel) 
		{
			return _FormatStringWithLevel("<integer>{0}</integer>", theInt, indentLevel);
		}
		
		private static string _SerializeReal(double theDouble, int indentLevel)
		{
			// The "r" round-trip format with invariant culture keeps a period as decimal separator
			// and enough digits to read back the same double.
			return _FormatStringWithLevel("<real>{0}</real>", theDouble.ToString("r", CultureInfo.InvariantCulture), indentLevel);
		}
		
		private static string _SerializeBool(bool theBool, int indentLevel)
		{
			string boolString = theBool ? "true" : "false";
			// Booleans become the empty elements "<true />" and "<false />".
			return _FormatStringWithLevel("<{0} />", boolString, indentLevel);
		}
		
		private static string _SerializeString(string theString, int indentLevel)
		{
			return _FormatStringWithLevel("<string>{0}</string>", _EntityReferencedString(theString), indentLevel);
		}
		
		private static string _SerializeDictionary(IDictionary iDictionary, int indentLevel)
		{
			int subLevel = indentLevel == (-1) ? (-1) : indentLevel + 1;
			string dictString = _FormatStringWithLevel("<dict>", null, indentLevel);
			IDictionaryEnumerator enumerator = iDictionary.GetEnumerator();
			while (enumerator.MoveNext())
			{
				DictionaryEntry entry = enumerator.Entry;
				// Plist keys must be strings; any other key type aborts serialization with an
				// exception.
				if (!(entry.Key is string))
				{
					throw new Exception("Invalid Key Type!");
				}
				// Entries with a null value are skipped entirely, so no key is written without a
				// value.
				if (entry.Value != null)
				{
					dictString += _FormatStringWithLevel("<key>{0}</key>",_EntityReferencedString((string)entry.Key),subLevel);
					dictString += _Serialize(entry.Value, subLevel);
				}
			}
			dictString += _FormatStringWithLevel("</dict>",null,indentLevel);
			return dictString;
		}
		
		private static string _SerializeDictionary(Dictionary<string, object> dict, int indentLevel)
		{
			int subLevel = indentLevel == (-1) ? (-1) : indentLevel + 1;
			string dictString = _FormatStringWithLevel("<dict>",null,indentLevel);
			// Same layout as the IDictionary overload, but typed, so keys need no runtime type
			// check; entries follow the dictionary's enumeration order.
			foreach (KeyValuePair<string,object> obj in dict)
			{
				if (obj.Value != null)
				{
					dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(obj.Key), subLevel);
					dictString += _Serialize(obj.Value, subLevel);
				}
			}
			dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
			return dictString;
		}
		
		private static string _SerializeDictionary(Dictionary<string, Array> dict, int indentLevel)
		{
			int subLevel = indentLevel == (-1) ? (-1) : indentLevel + 1;
			string dictString = _FormatStringWithLevel("<dict>",null,indentLevel);
			foreach (KeyValuePair<string,Array> obj in dict)
			{
				if (obj.Value != null)
				{
					dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(obj.Key), subLevel);
					dictString += _Serialize(obj.Value, subLevel);
				}
			}
			dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
			return dictString;
		}
		
		private static string _SerializeDictionary(Dictionary<string, string> dict, int indentLevel)
		{
			int subLevel = indentLevel == (-1) ? (-1) : indentLevel + 1;
			string dictString = _FormatStringWithLevel("<dict>",null,indentLevel);
			foreach (KeyValuePair<string,string> obj in dict)
			{
				if (obj.Value != null)
				{
					dictString += _FormatStringWithLevel("<key>{0}</key>", _EntityReferencedString(obj.Key), subLevel);
					dictString += _Serialize(obj.Value, subLevel);
				}
			}
			dictString += _FormatStringWithLevel("</dict>", null, indentLevel);
			return dictString;
		}
		
		private static string _FormatStringWithLevel(string theString, object arg, int indentLevel)
		{
			// string.Format runs on the template only; user text arrives as the argument, so
			// braces inside it are not read as format items. The result, a tab and the level then
			// go to Strings.StringByPrependingString.
			theString = string.Format(theString, arg);
			if (indentLevel != (-1))
			{
				theString += "\r\n";
			}
			return Strings.StringByPrependingString(theString, "\t", indentLevel);
		}
		
		private static string _EntityReferencedString(string theString)
		{
			// "&" is replaced first so the ampersands of entities added afterwards are not escaped
			// again; double quotes are left as they are, which element content allows.
			return theString.Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("'", "&apos;");
		}
		
		/// <summary>
		/// These fragments are format templates too, so they must contain no braces.
		/// </summary>
		private static string xmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
		private static string plistHeader = "<plist version=\"1.0\">";
		private static string trailer = "</plist>";
	}
}
