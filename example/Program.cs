using System;
using System.IO;

namespace DrasaZa
{
	/*! Example
	 * Reads a property-list file, XML or binary, and writes it as a formatted XML property list
	 */
	class Program
	{
		static int Main(string[] args)
		{
			object plist = PListDeserialization.Deserialize(File.ReadAllBytes(args[0]));
			if (plist == null)
			{
				Console.Error.WriteLine("{0} is not a property list", args[0]);
				return 1;
			}
			Console.Write(PListSerialization.SerializeToString(plist, true));
			return 0;
		}
	}
}
