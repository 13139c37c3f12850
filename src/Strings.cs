/*
 *  Defines methods for common string operations.
 */
using System;


namespace DrasaZa
{



/// <summary>
/// Static string helpers; every method dereferences baseString or theString, or hands them to Path,
/// so a null argument throws.
/// </summary>
public class Strings
{

    /// <summary>
    /// Path.Combine returns appendString alone when it is a rooted path.
    /// </summary>
    public static string StringByAppendingPathComponent(string baseString, string appendString)
    { return System.IO.Path.Combine(baseString, appendString); }

	public static string StringByPrependingString(
                      string    baseString,
                      string prependString)
	{ return(baseString.Insert(0, prependString)); }   

	public static string StringByAppendingString(
                      string   baseString, 
                      string    appendString)
	{ return(baseString.Insert(baseString.Length, appendString)); }   

	public static string StringByPrependingString(
                      string    baseString, 
                      string    prependString,
                      int   nTimes)
	{
		// When nTimes is zero or negative, the prefix is empty and baseString comes back
		// unchanged.
		return(StringByPrependingString(baseString, _StringMultiplier(prependString, nTimes)));
	}   

	public static string StringByAppendingString(
                      string    baseString, 
                      string    appendString,
                      int   nTimes)
	{
		return(StringByAppendingString(baseString, _StringMultiplier(appendString, nTimes)));
	}   

	public static string LastComponentWithDelimiter(
                      string    theString, 
                      string    delimiter)
	{
		int    v;

        // Returns the text after the last delimiter. "a/b/c" with "/" gives "c", a trailing
        // delimiter gives "", and no match gives the whole string.
        v = theString.LastIndexOf(delimiter);
		if(v != -1) 
			return(theString.Substring(v + delimiter.Length));

		return(theString);
	}  

	public static string StringByDeletingPrefix(
                      string    theString,
                      string    thePrefix)
	{
        // Only one copy of the prefix is removed, so "aab" with "a" gives "ab".
        if (theString.StartsWith(thePrefix))
            return theString.Substring(thePrefix.Length, theString.Length - thePrefix.Length);

		return(theString);
	}   
                      
	private static string _StringMultiplier(
                      string    theString, 
                      int   nTimes)
	{
        string out1 = "";

		// All copies are the same, so inserting at the front works like appending. "ab" with 3
		// gives "ababab", and a negative nTimes gives "".
		while(nTimes-- > 0)
			out1 = out1.Insert(0, theString);

		return(out1);
	}   
}

}
