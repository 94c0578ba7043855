/*
 * Static helpers that convert bytes to and from text forms: hex, decimal, octal and binary
 * strings, ASCII characters and a float decoded from hex. They also split and swap nibbles and
 * reverse byte order. The class keeps no state, and each method stands alone apart from a few that
 * reuse others: byteToFloat runs every two-character group through hexStr2Str, and ToLittleEndian
 * parses through the two-argument stringToByteArray. The spaced formatters put one space between
 * values and trim the last one. The matching parsers split on spaces and drop empty entries, so a
 * spaced output can be read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace ToolKitlib
{
    public static class ToolKit
    {
        /// <summary>
        /// Reads the hex text two characters at a time as one byte, then appends each byte's
        /// decimal value, so "0A1F" becomes "1031" (10 then 31). Only uppercase digits are looked
        /// up in the table.
        /// </summary>
        public static string hexStr2Str(string hexStr)
        {
            string str = "0123456789ABCDEF"; 
            char[] hexs = hexStr.ToCharArray(); 
            byte[] bytes = new byte[hexStr.Length / 2]; 
            int n;
            for (int i = 0; i < bytes.Length; i++)
            {
                // The high digit's position in the table times 16 plus the low digit's position
                // gives the byte, e.g. "1F" is 1*16+15 = 31.
                n = str.IndexOf(hexs[2 * i]) * 16;
                n += str.IndexOf(hexs[2 * i + 1]);
                bytes[i] = (byte)(n & 0xff);
            }
            StringBuilder sb = new StringBuilder("");
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i]);
            }
            return sb.ToString();

        }

        /// <summary>
        /// Same pairwise hex parse as hexStr2Str, but each byte is appended as a character, so
        /// "4142" yields "AB".
        /// </summary>
        public static StringBuilder hexToASCII(string hexStr)
        {
            string str = "0123456789ABCDEF"; 
            char[] hexs = hexStr.ToCharArray(); 
            byte[] bytes = new byte[hexStr.Length / 2]; 
            int n;
            for (int i = 0; i < bytes.Length; i++)
            {
                n = str.IndexOf(hexs[2 * i]) * 16;
                n += str.IndexOf(hexs[2 * i + 1]);
                bytes[i] = (byte)(n & 0xff);
            }
            StringBuilder sb = new StringBuilder("");
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append((char)bytes[i]);
            }
            return sb;
        }


        /// <summary>
        /// Returns the upper four bits shifted down, e.g. 0xAB gives 10.
        /// </summary>
        public static int getHeight4(byte data)
        {
            return (data & 0xf0) >> 4;
        }
        /// <summary>
        /// Returns the lower four bits, e.g. 0xAB gives 11.
        /// </summary>
        public static int getLow4(byte data)
        {
            return data & 0x0f;
        }
        public static string byteArrayToString(byte[] data, Encoding encoding)
        {
            return encoding.GetString(data);
        }

        /// <summary>
        /// A null list gives an empty array. Otherwise each byte is written once in list order, so
        /// the result mirrors the list.
        /// </summary>
        public static byte[] listToBytes(List<byte> matrix)
        {
            if (matrix == null)
            {

                return new byte[0];
            }
            using (var stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                foreach (var byte_ in matrix)
                {
                    writer.Write(byte_);
                }

                return stream.ToArray();
            }
        }


        /// <summary>
        /// Each pair of characters is parsed in the given base as one byte. Text that is shorter
        /// than two characters or has an odd length returns null instead.
        /// </summary>
        public static byte[] stringToByteArray(string data, int fromBase)
        {
            if (data.Length < 2 || data.Length % 2 != 0)
                return null;

            byte[] temp = new byte[data.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                // Work happens only on odd indexes, where the previous and current characters form
                // a pair; "0A1B" in base 16 fills index 0 with 0x0A and index 1 with 0x1B.
                if (i != 0 && i % 2 != 0)
                {

                    temp[(i - 1) / 2] = (byte)Convert.ToInt16(data[i - 1].ToString() + data[i].ToString(), fromBase);
                }
            }
            return temp;
        }
        /// <summary>
        /// Parses up to four hex digits as a 16-bit value and splits it high byte first: "1234"
        /// gives {0x12, 0x34}. "FFFF" parses to -1, and the ushort cast turns it back into 65535,
        /// giving {0xFF, 0xFF}.
        /// </summary>
        public static byte[] stringToByteArray(string str)
        {
            ushort num = (ushort)Convert.ToInt16(str, 16);
            byte num0 = (byte)(num / 256);
            byte num1 = (byte)(num % 256);

            return new byte[] { num0, num1 };
        }
        /// <summary>
        /// Each byte becomes two uppercase hex digits. With isSpace the bytes are separated by one
        /// space, and Trim removes the trailing one.
        /// </summary>
        public static string byteArrayToHexString(byte[] data, bool isSpace = true)
        {
            StringBuilder sb = new StringBuilder();
            if (isSpace)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(String.Format("{0:X2} ", data[i]));
                }
            }
            else
            {
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(String.Format("{0:X2}", data[i]));
                }
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Extension form that always spaces the bytes. A length of 0 means the whole array; any
        /// other value formats that many leading bytes.
        /// </summary>
        public static string byteArrayToHexString(this byte[] data, int length = 0)
        {
            int Len = 0;
            if (length != 0)
                Len = length;
            else
                Len = data.Length;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Len; i++)
            {
                sb.Append(String.Format("{0:X2} ", data[i]));
            }
            return sb.ToString().Trim();
     
        }



        /// <summary>
        /// Spaces are removed first, so "0A 1B" and "0A1B" parse alike. An odd count gets a leading
        /// zero, so "ABC" becomes "0ABC" and yields {0x0A, 0xBC}.
        /// </summary>
        public static byte[] hexStringToByteArray(this string v)
        {

            v = v.Replace(" ", "");
            if (v.Length % 2 != 0)
                v = ("0" + v);
            byte[] returnBytes = new byte[v.Length / 2];
            for (int i = 0; i <= v.Length - 2; i += 2)
            {
                returnBytes[i / 2] = (byte)Convert.ToInt64(v[i].ToString() + v[i + 1].ToString(), 16);
            }

            return returnBytes;
        }

        public static string byteArrayToDecString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString() + " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Each space-separated token must be a decimal value from 0 to 255, or Convert.ToByte
        /// throws.
        /// </summary>
        public static byte[] decStringToByteArray(string data)
        {
            string[] decs = data.Split(new char[]{ ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[decs.Length];
            for (int i = 0; i < decs.Length; i++)
            {
                bytes[i] = Convert.ToByte(decs[i], 10);
            }
            return bytes;
        }
        /// <summary>
        /// Writes each byte in base 8 without padding, e.g. 8 becomes "10".
        /// </summary>
        public static string byteArrayToOtcString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            { 
                sb.Append(Convert.ToString(data[i], 8) + " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Inverse of byteArrayToOtcString. Each token must be octal and fit in a byte.
        /// </summary>
        public static byte[] otcStringToByteArray(string data)
        {
            string[] decs = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[decs.Length];
            for (int i = 0; i < decs.Length; i++)
            {
                bytes[i] = Convert.ToByte(decs[i], 8);
            }
            return bytes ;
        }


        public static byte[] binStringToByteArray(string data)
        {
            string[] decs = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[decs.Length];
            for (int i = 0; i < decs.Length; i++)
            {
                bytes[i] = Convert.ToByte(decs[i], 2);
            }
            return bytes;
        }
        /// <summary>
        /// Each byte is padded to eight digits, so 5 becomes "00000101" and every group has the
        /// same width.
        /// </summary>
        public static string byteArrayToBinString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(Convert.ToString(data[i], 2).PadLeft(8, '0') + " ");
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Only the first eight characters of message are used. They are read as four hex byte
        /// pairs, the pair order is reversed, and the result is parsed as a 32-bit integer and
        /// returned in decimal. For example, "78563412" becomes "12345678", which gives
        /// "305419896".
        /// </summary>
        public static string interconvert(int blockLen, int index, string message, bool exchange = true)
        {
            StringBuilder str = new StringBuilder("");
            string[] arr = new string[] { message[0].ToString() + message[1].ToString(), message[2].ToString() + message[3].ToString(), message[4].ToString() + message[5].ToString(), message[6].ToString() + message[7].ToString() };
            for (int j = arr.Length - 1; j >= 0; j--)
            {
                str.Append(arr[j]);
            }
            return Convert.ToInt32(str.ToString(), 16).ToString();
        }
        /// <summary>
        /// Without bytes, the message characters are taken as hex text. Every two characters become
        /// one byte through hexStr2Str and int.Parse, and the first four bytes are read as a float
        /// in machine byte order. "0000803F" gives bytes 0, 0, 128, 63, which is 1.0 on a
        /// little-endian machine.
        /// </summary>
        public static float byteToFloat(string message = null, byte[] bytes = null)
        {
            dynamic item;
            if (bytes == null)
                item = Encoding.Default.GetBytes(message);
            else
                item = bytes;
            StringBuilder resultString = new StringBuilder("");
            StringBuilder strCache = new StringBuilder("");
            int strCount = 0;
            for (int i = 0; i < item.Length; i++)
            {
                // On each even index after the first, the two characters collected so far are
                // flushed as one decimal byte followed by a "-" separator.
                if (strCount != 0 && i % 2 == 0)
                {
                    resultString.Append(int.Parse(hexStr2Str(strCache.ToString())).ToString()).Append("-");
                    strCache.Clear();
                    strCount = 0;
                }
                strCache.Append(((char)item[i]).ToString());
                // The last character also flushes the cache, so the final pair is not lost.
                if (i == item.Length - 1)
                {
                    resultString.Append(int.Parse(hexStr2Str(strCache.ToString())).ToString()).Append("-");
                    strCache.Clear();
                }
                strCount++;
            }
            string[] strArray = resultString.ToString().Split('-');

            byte bt_1 = byte.Parse(strArray[0]);
            byte bt_2 = byte.Parse(strArray[1]);
            byte bt_3 = byte.Parse(strArray[2]);
            byte bt_4 = byte.Parse(strArray[3]);
            byte[] bt = new byte[] { bt_1, bt_2, bt_3, bt_4 };
            float value = BitConverter.ToSingle(bt, 0);
            return value;
        }
        public static string strsTostring(string[] vs)
        {
            return string.Join("", vs);
        }
        /// <summary>
        /// With no byte array, the hex message is parsed pairwise and reversed. Otherwise the
        /// caller's own array is reversed in place and returned.
        /// </summary>
        public static object ToLittleEndian(string message = "",byte[] bytes_=null)
        {
            if (bytes_ == null)
            {
                  byte[] bt = stringToByteArray(message, 16);
                  Array.Reverse(bt);
                  return bt;
            }
            else
            {
                Array.Reverse(bytes_);
                return bytes_;
            }    
        }
        /// <summary>
        /// Swaps the two nibbles and returns the result as an int, e.g. 0x12 gives 0x21, which is
        /// 33.
        /// </summary>
        public static object ToBinHL(byte message)
        {
            int i = (message >> 4) & (0x0f);
            int j = (message << 4) & (0xf0);
            return i + j;
        }
    }


}
