/*
 * Prints ToolKit's conversions on a sample four-byte frame and a few constants: hex, decimal,
 * octal and binary text, nibbles, byte order, float and strings. Each conversion group goes to one
 * labelled console line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ToolKitlib;

namespace ToolKitExample
{
    class Program
    {
        static void Main(string[] args)
        {
            byte[] frame = "68 32 00 32".hexStringToByteArray();
            Console.WriteLine("hex:    " + frame.byteArrayToHexString(0) + " | " + ToolKit.hexToASCII("4142"));
            Console.WriteLine("dec:    " + ToolKit.byteArrayToDecString(frame) + " | oct: " + ToolKit.byteArrayToOtcString(frame) + " | bin: " + ToolKit.byteArrayToBinString(frame));
            // As ToolKitTests checks, 0x5A splits into 5 and 10, and its swapped nibbles give
            // 0xA5.
            Console.WriteLine("nibble: " + ToolKit.getHeight4(0x5A) + " " + ToolKit.getLow4(0x5A) + " " + ToolKit.ToBinHL(0x5A));
            Console.WriteLine("order:  " + ToolKit.byteArrayToHexString((byte[])ToolKit.ToLittleEndian("12345678"), false) + " | " + ToolKit.interconvert(0, 0, "78563412"));
            // The four bytes 00 00 80 3F, read little-endian as an IEEE 754 single, are 1.0.
            Console.WriteLine("float:  " + ToolKit.byteToFloat("0000803F"));
            Console.WriteLine("text:   " + ToolKit.byteArrayToString(ToolKit.listToBytes(new List<byte> { 0x41, 0x42 }), Encoding.ASCII) + " " + ToolKit.strsTostring(new[] { "C", "D" }));
        }
    }
}
