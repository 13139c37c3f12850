/*
 * BPlist.cs
 *
 * Reader for binary property lists (bplist00).
 */

using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace DrasaZa 
{
/// <summary>
/// Tags 0x08 and 0x09 both have a high nibble of 0, so these values are compared against the low
/// nibble of such a tag: 0x09 gives true and 0x08 gives false. Null and Fill have no branch in
/// ReadObjectTable, so a 0x00 or 0x0F tag makes that method return false.
/// </summary>
public class BPlist
{

        #region BPlistMarker
        enum BPlistMarkerType
        {	Null,	// 0  0000
            False = 0x8,	// 8  1000
            True = 0x9,	// 9  1001
            Fill = 0xF	// 15 1111
        };

        #endregion

        #region BPlist Reader

        #region Types and Consts

        /// <summary>
        /// Selected by the high nibble of each object's tag byte. Any value without a case in
        /// ReadObjectTable's switch reaches default, which stops the read with false.
        /// </summary>
        enum BPlistObjectType
        {
            BoolOrFill = 0,
            Integer = 1,
            Real = 2,
            Date = 3,
            Data = 4,
            AsciiString = 5,
            UnicodeString = 6,
            Empty1 = 7,		// Gap filler
            Uid = 8,
            Empty2 = 9,		// Gap filler
            Array = 10,
            Empty3 = 11,		// Gap filler
            Set = 12,
            Dict = 13,
            Empty4 = 14,		// Gap filler
            Empty5 = 15		// Gap filler
        }

        #endregion

        /// <summary>
        /// The fully resolved object tree that RootObject hands out. It is built once in
        /// _InitWithStream and never changes afterwards.
        /// </summary>
        object rootObject;

        /// <summary>
        /// offsetRefSize is the width in bytes of each object reference stored inside an array or
        /// dictionary, and the readers accept widths of 1, 2, 4 or 8.
        /// </summary>
        int softVersion, offsetIntSize, offsetRefSize;
        Int64 numberOfObjects, topObject, offsetTableOffset;
        /// <summary>
        /// Raw objects in the order they appear in the stream. A container here holds a
        /// List&lt;Int64&gt; or a Dictionary&lt;Int64,Int64&gt; of indices into this same list.
        /// ObjectForRef replaces those indices with real objects, and the list is then set to null.
        /// </summary>
        List<Object> objectTable = new List<Object>();

        /// <summary>
        /// The existence check makes a missing path raise FileNotFoundException before anything is
        /// opened. The using block disposes the stream even when parsing throws.
        /// </summary>
        public BPlist( string path )
        {
            if( !File.Exists( path ) )
                throw new FileNotFoundException();

            using( FileStream fs = File.Open( path, FileMode.Open, FileAccess.Read ) )
                _InitWithStream( fs );
        }

        /// <summary>
        /// _InitWithStream closes the MemoryStream on success and on an end-of-file failure.
        /// </summary>
        public BPlist( byte[] plistBytes )
        {
            MemoryStream ms = new MemoryStream( plistBytes );
            _InitWithStream( ms );
        }

        /// <summary>
        /// The steps must run in this order. The magic check reads the header, ReadTrailer fills in
        /// the counts and rewinds to offset 8, objects are then read one after another, and only
        /// after that can topObject be resolved.
        /// </summary>
        private void _InitWithStream( Stream stream)
        {
            ReadMagicWord( stream );
            ReadTrailer( stream );
            if( !ReadObjectTable( stream ) )
            {
                stream.Close();
                throw new Exception( "Unexpected End Of File" );
            }

            rootObject = ObjectForRef( topObject );
            // The raw table is dropped once the tree is built, so ObjectForRef cannot be called
            // after construction.
            objectTable = null;

            stream.Close();
        }

        #region Reading

        #region BPlist

        /// <summary>
        /// Only the exact ASCII header "bplist00" is accepted. The stream is closed before either
        /// exception is thrown.
        /// </summary>
        private void ReadMagicWord( Stream fs )
        {
            Byte[] magicBytes = new Byte[8];
            if( fs.Read( magicBytes, 0, 8 ) != 8 )
            {
                fs.Close();
                throw new Exception( "Unexpected End Of File" );
            }

            if( !System.Text.Encoding.ASCII.GetString( magicBytes ).Equals( "bplist00" ) )
            {
                fs.Close();
                throw new Exception( "File is not bplist00" );
            }
        }

        private void ReadTrailer( Stream fs )
        {
            // The trailer is the last 32 bytes. A stream shorter than that makes this Seek throw.
            fs.Seek( -32, SeekOrigin.End );
            Byte[] buffer = new Byte[32];
            fs.Read( buffer, 0, 32 );
            softVersion = buffer[5];
            offsetIntSize = buffer[6];
            offsetRefSize = buffer[7];
            // Trailer integers are stored big-endian. On a little-endian host, the bytes 00 00 00
            // 00 00 00 00 05 read as 0x0500000000000000, and Swap64 turns that into 5.
            numberOfObjects = BitConverter.ToInt64(buffer, 8);
            topObject = BitConverter.ToInt64(buffer, 16);
            offsetTableOffset = BitConverter.ToInt64(buffer, 24);

            numberOfObjects = Swap64( numberOfObjects );
            topObject = Swap64( topObject );
            offsetTableOffset = Swap64( offsetTableOffset );

            // ReadObjectTable reads from the current position, and the trailer read has just left
            // the position at the end of the stream.
            fs.Seek( 8, SeekOrigin.Begin );	/* Set the file offset to after the magic word */
        }

        public object RootObject()
        {
            return rootObject;
        }

        // Recursive
        private object ObjectForRef( Int64 refNum )
        {
            // Each top-level resolution starts with an empty path.
            return ObjectForRef( refNum, new List<Int64>() );
        }

        /// <summary>
        /// The path holds the references of the containers currently being expanded. A reference
        /// that shows up again inside its own expansion is a cycle and throws, for example array 0
        /// listing ref 0. The same object reached from two separate branches is allowed, because
        /// each container pops itself off the path when it is done.
        /// </summary>
        private object ObjectForRef( Int64 refNum, List<Int64> path )
        {
            // References come straight from the file, so they are range-checked here. This also
            // keeps the int cast below in bounds.
            if( refNum < 0 || refNum >= objectTable.Count || path.Contains( refNum ) )
                throw new Exception( "Invalid object reference" );

            Object obj = objectTable[(int)refNum];

            if( obj is List<Int64> )
            {	// Array
                path.Add( refNum );
                List<Object> objArray = new List<Object>();
                List<Int64> array = (List<Int64>)obj;
                foreach( Int64 i in array )
                    objArray.Add( ObjectForRef( i, path ) );
                // Pops this array so that sibling branches may refer to it again.
                path.RemoveAt( path.Count - 1 );
                return objArray;
            }
            else if( obj is Dictionary<Int64,Int64> )
            {	// Dictionary
                path.Add( refNum );
                Dictionary<Object,Object> objDict = new Dictionary<object,object>();
                Dictionary<Int64,Int64> dict = (Dictionary<Int64, Int64>)obj;
                foreach( Int64 i in dict.Keys )
                {
                    Int64 value = dict[i];
                    // Keys are compared with Equals, so two key refs that resolve to equal strings
                    // make Add throw ArgumentException.
                    objDict.Add( ObjectForRef( i, path ), ObjectForRef( value, path ) );
                }
                path.RemoveAt( path.Count - 1 );
                return objDict;
            }
            else
            {
                // Leaf values such as bool, long, string, byte[] and UID strings are returned as
                // they were read.
                return obj;
            }
        }

        /// <summary>
        /// Reads numberOfObjects tagged objects in sequence, so an object's index in objectTable is
        /// its position in the stream. The first false from any reader aborts the whole parse.
        /// </summary>
        private bool ReadObjectTable( Stream fs )
        {
            for( long i = 0; i < numberOfObjects; ++i )
            {
                // At end of stream ReadByte returns -1. Then (-1 & 0xF0) >> 4 is 15, which lands
                // in default and returns false, and _InitWithStream reports "Unexpected End Of
                // File".
                int o = fs.ReadByte();
                BPlistObjectType bObjectType = (BPlistObjectType)((o & 0xF0) >> 4);
                switch( bObjectType )
                {
                case BPlistObjectType.BoolOrFill:
                    if((o & 0x0F) == (int)BPlistMarkerType.True)
                        objectTable.Add(true);
                    else if((o & 0x0F) == (int)BPlistMarkerType.False)
                        objectTable.Add(false);
                    else
                        return false;
                    break;
                case BPlistObjectType.Integer:
                {
                    Object value = null;
                    if (!ReadInt(fs, o, ref value)) 
                        return false;
                objectTable.Add(value);
                }
                    break;
                case BPlistObjectType.Date:
                {    Object value = null;
                    if (!ReadDate(fs, o, ref value)) 
                            return false;
                objectTable.Add(value);
                }
                    break;
                case BPlistObjectType.Data:
                {
                    Object value = null;
                    if (!ReadData(fs, o, ref value)) 
                            return false;
                objectTable.Add(value);
                }
                break;
                case BPlistObjectType.AsciiString:
                {
                    Object value = null;
                    if (!ReadAsciiString(fs, o, ref value)) 
                            return false;
                objectTable.Add(value);
                }
                    break;
                case BPlistObjectType.UnicodeString:
                {
                    Object value = null;
                    if (!ReadUnicodeString(fs, o, ref value)) 
                            return false;
                    objectTable.Add(value);
                }
                        break;
                case BPlistObjectType.Uid:
                {
                    Object value = null;
                    if (!ReadUID(fs, o, ref value))
                        return false;
                    objectTable.Add(value);
                }
                    break;
                case BPlistObjectType.Array:
                // Sets share the array reader, so they come out of ObjectForRef as List<Object>,
                // just like arrays.
                case BPlistObjectType.Set:
                {
                    Object value = null;
                    if (!ReadArray(fs, o, ref value)) 
                            return false;
                objectTable.Add(value);
                }
                    break;
                case BPlistObjectType.Dict:
                {
                    Object value = null;
                    if (!ReadDictionary(fs, o, ref value)) 
                            return false;
                    objectTable.Add(value);
                }
                        break;
                default:
                    // not parsed
                    return false;
            }
        }
            return true;
    }
        
        private bool ReadDictionary(Stream fs, int otByte, ref object value)
        {
            // The low nibble is the entry count. A nibble of 15 means an integer object follows
            // and holds the real count, for example D1 for one entry or DF 10 14 for twenty
            // entries.
            Int64 num = otByte & 0xF;
            if (num == 15)
            {
                int b = fs.ReadByte();

                Object theNum = 0;
                if (!ReadInt(fs, b, ref theNum)) return false;
                num = (long)theNum;
            }
            // Each entry needs two references, one for the key and one for the value.
            if (!FitsInStream(fs, num, 2L * offsetRefSize)) return false;
            List<Int64> keyRefs = new List<Int64>();
            List<Int64> valRefs = new List<Int64>();
            byte[] refBytes = new byte[offsetRefSize];
            // The file lists all num key references first and then all num value references, so
            // entry i pairs keyRefs[i] with valRefs[i].
            for (int i = 0; i < num * 2; ++i)
            {
                Int64 refVal = 0;
                if (fs.Read(refBytes, 0, offsetRefSize) != offsetRefSize)
                {
                    return false;
                }
                switch (offsetRefSize)
                {
                    case 8:
                        refVal = BitConverter.ToInt64(refBytes, 0);
                        refVal = Swap64(refVal);
                        break;
                    case 4:
                        refVal = BitConverter.ToInt32(refBytes, 0);
                        // The uint cast keeps a 4-byte reference unsigned. 0xFFFFFFFF becomes
                        // 4294967295, which ObjectForRef then rejects as out of range.
                        refVal = (uint)Swap32((int)refVal);
                        break;
                    case 2:
                        refVal = BitConverter.ToInt16(refBytes, 0);
                        refVal = (ushort)Swap16((short)refVal);
                        break;
                    case 1:
                        refVal = refBytes[0];
                        break;
                    default:
                        break;
                }
                if (i < num)
                    keyRefs.Add(refVal);
                else
                    valRefs.Add(refVal);
            }

            Dictionary<Int64, Int64> dict = new Dictionary<Int64, Int64>();
            for (int i = 0; i < num; ++i)
            {
                // A key reference that appears twice makes Add throw ArgumentException rather than
                // return false.
                dict.Add(keyRefs[i], valRefs[i]);
            }

            value = dict;
            return true;
        }

        private bool ReadArray(Stream fs, int otByte, ref object value)
        {
            // The count is read the same way as for dictionaries, but each element is a single
            // reference.
            Int64 num = otByte & 0xF;
            if (num == 15)
            {
                int b = fs.ReadByte();
                Object theNum = 0;
                if (!ReadInt(fs, b, ref theNum)) return false;
                num = (long)theNum;

            }
            if (!FitsInStream(fs, num, offsetRefSize)) return false;
            List<Int64> array = new List<Int64>();
            byte[] refBytes = new byte[offsetRefSize];
            for (int i = 0; i < num; ++i)
            {
                Int64 refValue = 0;
                if (fs.Read(refBytes, 0, offsetRefSize) != offsetRefSize) return false;
                switch (offsetRefSize)
                {
                    case 8:
                        refValue = BitConverter.ToInt64(refBytes, 0);
                        refValue = Swap64(refValue);
                        break;
                    case 4:
                        refValue = BitConverter.ToInt32(refBytes, 0);
                        refValue = (uint)Swap32((int)refValue);
                        break;
                    case 2:
                        refValue = BitConverter.ToInt16(refBytes, 0);
                        refValue = (ushort)Swap16((short)refValue);
                        break;
                    case 1:
                        refValue = refBytes[0];
                        break;
                    default:
                        break;
                }
                array.Add(refValue);
            }

            value = array;
            return true;
        }

        /// <summary>
        /// The count is in UTF-16 code units stored big-endian, which is 2 bytes each.
        /// </summary>
        private bool ReadUnicodeString(Stream fs, int otByte, ref object value)
        {
            Int64 num = otByte & 0xF;
            if (num == 0xF)
            {
                int b = fs.ReadByte();
                Object theNum = 0;
                if (!ReadInt(fs, b, ref theNum)) return false;
                num = (long)theNum;
            }
            if (!FitsInStream(fs, num, 2)) return false;
            int strSize = (int)(num * 2);
            byte[] strBytes = new byte[strSize];
            if (fs.Read(strBytes, 0, strSize) != strSize)
                return false;
            // Swaps each byte pair to little-endian for Encoding.Unicode. "A" stored as 00 41
            // becomes 41 00.
            for (int i = 0; i < num; ++i)
            {
                byte b = strBytes[i * 2];
                strBytes[i * 2] = strBytes[i * 2 + 1];
                strBytes[i * 2 + 1] = b;
            }
            value = Encoding.Unicode.GetString(strBytes);
            return true;
        }

        /// <summary>
        /// ASCII bytes decode to the same characters under UTF8, so the count equals both the byte
        /// length and the string length.
        /// </summary>
        private bool ReadAsciiString(Stream fs, int otByte, ref object value)
        {
            Int64 num = otByte & 0xF;
            if (num == 0xF)
            {
                int b = fs.ReadByte();
                Object theNum = 0;
                if (!ReadInt(fs, b, ref theNum)) return false;
                num = (long)theNum;
            }
            if (!FitsInStream(fs, num, 1)) return false;
            byte[] strBytes = new byte[num];
            if (fs.Read(strBytes, 0, (int)num) != num) return false;
            value = Encoding.UTF8.GetString(strBytes);
            return true;
        }

        /// <summary>
        /// Returns the raw bytes as a byte[] without copying them a second time.
        /// </summary>
        private bool ReadData(Stream fs, int otByte, ref object value)
        {
            Int64 num = otByte & 0xF;
            if (num == 0xF)
            {
                int b = fs.ReadByte();
                Object theNum = 0;
                if (!ReadInt(fs, b, ref theNum)) return false;
                num = (long)theNum;
            }
            if (!FitsInStream(fs, num, 1)) return false;
            byte[] data = new byte[num];
            if (fs.Read(data, 0, (int)num) != num) return false;
            value = data;
            return true;
        }

        /// <summary>
        /// Checks that count items will fit in the bytes left before anything is allocated.
        /// Dividing instead of multiplying avoids overflow: 1000 two-byte items with 1500 bytes
        /// left gives 1500 / 2 = 750, which is under 1000, so it returns false. A negative count or
        /// a zero item size also returns false.
        /// </summary>
        private static bool FitsInStream(Stream fs, long count, long itemSize)
        {
            if (count < 0 || itemSize <= 0) return false;
            return count <= (fs.Length - fs.Position) / itemSize;
        }

        private bool ReadInt(Stream fs, int otByte, ref object value)
        {
            // The low nibble is an exponent, so tag 0x12 means 2^2 = 4 bytes follow. Count
            // prefixes pass in the whole tag byte, and only its low nibble is used here.
            int num = otByte & 0xF; /* 2^num bytes of data follow */
            /* At most a 64 bit int */
            if (num > 3) return false;
            if (num == 0) value = (long)fs.ReadByte();
            else if (num == 1)
            {
                int numSize = 2;
                byte[] numBytes = new byte[numSize];
                if (fs.Read(numBytes, 0, numSize) != numSize) return false;
                // The 2- and 4-byte forms are unsigned, so 0xFFFF comes back as 65535, not -1.
                value = BitConverter.ToInt16(numBytes, 0);
                value = (long)(ushort)Swap16((short)value);
            }
            else if (num == 2)
            {
                int numSize = 4;
                byte[] numBytes = new byte[numSize];
                if (fs.Read(numBytes, 0, numSize) != numSize) return false;
                value = BitConverter.ToInt32(numBytes, 0);
                value = (long)(uint)Swap32((int)value);
            }
            else if (num == 3)
            {
                int numSize = 8;
                byte[] numBytes = new byte[numSize];
                if (fs.Read(numBytes, 0, numSize) != numSize) return false;
                // Only the 8-byte form keeps its sign after swapping.
                value = BitConverter.ToInt64(numBytes, 0);
                value = Swap64((long)value);
            }
            else return false;
            return true;
        }

        private bool ReadDate(Stream fs, int otByte, ref object value)
        {
            // Only tag 0x33 is accepted, which is an 8-byte big-endian double.
            if ((otByte & 0xF) == 3)
            {
                int numSize = 8;
                byte[] timeBytes = new byte[numSize];
                byte[] timeBytes2 = new byte[numSize];
                if (fs.Read(timeBytes, 0, numSize) != numSize) return false;
                // swap and save
                for (int i = 0; i < numSize; i++)
                {
                    // Reverses the big-endian bytes so that BitConverter reads them on a
                    // little-endian host.
                    timeBytes2[numSize - i - 1] = timeBytes[i];
                }
                double dtime = BitConverter.ToDouble(timeBytes2, 0);
                // The value is seconds counted from the plist reference date, 2001-01-01 UTC,
                // converted by a helper in Others.
                value = Others.DateTimeForJan0101Epoch(dtime);
            }
            else return false;
            return true;
        }

        private bool ReadUID(Stream fs, int otByte, ref object value)
        {
            // The low nibble plus one gives the byte count, from 1 to 16. The bytes 2A 1F come
            // back as the uppercase string "2A1F".
            int numSize = ( otByte & 0xF ) + 1;
            byte[] numBytes = new byte[numSize];
            if( fs.Read( numBytes, 0, numSize ) != numSize )
                return false;
            value = BitConverter.ToString( numBytes ).Replace( "-", "" );
            return true;
        }

        #endregion

        #region Byte Conversion

        /// <summary>
        /// Reverses all 8 bytes, so 0x0102030405060708 becomes 0x0807060504030201. The masks
        /// discard the sign bits that the arithmetic right shifts copy in.
        /// </summary>
        private Int64 Swap64(Int64 value)
        {
            return ((value >> 56) & 0xFF) | ((value >> 40) & 0xFF00) | ((value >> 24) & 0xFF0000) | ((value >> 8) & (Int64)0xFF000000) | ((value << 56) & unchecked((Int64)0xFF00000000000000)) | ((value << 40) & (Int64)0xFF000000000000) | ((value << 24) & (Int64)0xFF0000000000) | ((value << 8) & (Int64)0xFF00000000);
        }

        private int Swap32(int value)
        {
            // The left shift by 24 is widened to Int64 before masking, so 0x000000FF first becomes
            // 0xFF000000 and is then cast back to int.
            return (int)(((value >> 24) & 0xff) | ((value >> 8) & 0xff00) | ((value << 24) & (Int64)0xff000000) | ((value << 8) & 0xff0000));
        }

        private short Swap16(short value)
        {
            return (short)(((value >> 8) & 0xff) | ((value << 8) & 0xff00));
        }
        #endregion

        #endregion

        #endregion
}

}
