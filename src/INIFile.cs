using System;
using System.IO;
using System.Collections.Generic;


namespace DrasaZa
{
	/*! INIFile */
	public class INIFile
	{
		public INIFile()
		{
			
			// Each value is a Dictionary<string, string> stored as object.
			sectionDictionary = new Dictionary<string, object>();
		}

		public bool InitWithPath(string filename)
		{
			StreamReader sr;
			try
			{
				sr = new StreamReader(filename);
			}
			catch
			{
				return false;
			}
			// Parsing again on the same instance throws, because the unnamed section is added with
			// Add.
			using (sr)
			{
				return ParseINIFile(sr);
			}
		}
		
		// Data found before any section header is stored under the NoSectionSectionName
		public const string NoSectionSectionName = "--##Unnamed##--";
		
		private bool ParseINIFile(StreamReader reader)
		{
			string currentSectionName = NoSectionSectionName;
			Dictionary<string, string> currentSection = new Dictionary<string,string>();
			sectionDictionary.Add(currentSectionName, currentSection);
			
			while(!reader.EndOfStream)
			{
				string line = reader.ReadLine();
				// Trimming comes first, so indented headers and comments are still recognized.
				line = line.Trim();
				if (line.Length == 0)
				{
					continue;
				}
				
				// Ignore lines starting with ;
				if (line.StartsWith(";"))
				{
					continue;
				}
				
				// Look for "bare" section headers
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					// The name inside the brackets is not trimmed: "[ a ]" gives " a ". A repeated
					// header merges into the existing section.
					currentSectionName = line.Substring(1, line.Length-2);
					// If the section already exists, we use that named section, otherwise
					// we create it and add it to the sectionDictionary
					if (sectionDictionary.ContainsKey(currentSectionName))
					{
						currentSection = (Dictionary<string, string>)sectionDictionary[currentSectionName];
					}
					else
					{
						currentSection = new Dictionary<string, string>();
						sectionDictionary.Add(currentSectionName, currentSection);
					}
					continue;
				}
				
				//Strip off any inline comments
				int inlineCommentPos = FirstUnescaped(line, ';');
				if (inlineCommentPos != -1)
				{
					line = line.Substring(0, inlineCommentPos);
					line = line.Trim();
					if (line.Length == 0)
					{
						continue;
					}
				}
				
				int equalPos = FirstUnescaped(line, '=');
				if (equalPos == -1)
				{
					//no value
					currentSection[line] = "";
					continue;
				}
				if (equalPos == 0)
				{
					//no key
					currentSection[""] = line;
					continue;
				}
				string name = line.Substring(0, equalPos);
				name = name.Trim();
				string value = "";
				// "key=" gives an empty value.
				if (equalPos + 1 != line.Length)
				{
					value = line.Substring(equalPos + 1);
					value = value.Trim();
					//If it starts and ends with double quotes, strip those off
					if ((value.Length >= 2) &&
					    (value.StartsWith(@"""", StringComparison.Ordinal)) &&
					    (value.EndsWith(@"""", StringComparison.Ordinal)))
					{
						// Only one pair of quotes is removed. Backslashes stay in the value.
						value = value.Substring(1, value.Length-2);	
					}
				}
				
				// A later duplicate key overwrites the earlier one.
				currentSection[name] = value;
			}
			return true;
		}

		/// <summary>
		/// Returns the index of the first aChar that is not preceded by a backslash and has no
		/// quote before it, or -1.
		/// </summary>
		private int FirstUnescaped(string aString, char aChar)
		{
			int last = -1;
			char [] chars = aString.ToCharArray();
			last = aString.IndexOf(aChar);
			// A match at index 0 is returned without the quote or escape checks.
			while (last > 0)
			{
				//If we are not looking for a quote, and we find a " before our current last position, we're not going to count it because
				//it means we're located somewhere within a string
				if (aChar != '"' && aChar != '\'')
				{
					int dqPosition = FirstUnescaped(aString, '"');
					if ((dqPosition != -1) && (last > dqPosition))
					{
						last = -1;
						break;
					}
				}
				if (aChar != '\'' && aChar != '"')
				{
					int sqPosition = FirstUnescaped(aString, '\'');
					if ((sqPosition != -1) && (last > sqPosition))
					{
						last = -1;
						break;
					}
				}
				// A backslash escapes the match, and the search continues after it. For example,
				// "a\=b=c" gives 4.
				if (chars[last-1] != '\\')
				{
					break;
				}
				if (last + 1 == aString.Length)
				{
					last = -1;
					break;
				}
				last = aString.IndexOf(aChar, last+1);
			}
			return last;
		}

		public bool HasSection(string section)
		{
			return sectionDictionary.ContainsKey(section);
		}
		
		/// <summary>
		/// Returns null when the section or key is missing. Lookups are case-sensitive.
		/// </summary>
		public string ValueForKeyInSection(string key, string section)
		{
			if (!sectionDictionary.ContainsKey(section))
			{
				return null;
			}
			Dictionary<string, string> sectionDict = (Dictionary<string, string>)sectionDictionary[section];
			if (!sectionDict.ContainsKey(key))
			{
				return null;
			}
			return sectionDict[key];
		}
	
		private Dictionary<string, object> sectionDictionary;
	}
}
