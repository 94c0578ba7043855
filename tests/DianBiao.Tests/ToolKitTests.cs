/*
 * Pins down ToolKit's conversions with small worked inputs: hex, decimal, octal and binary text to
 * and from bytes, nibble split and swap, byte reversal, float from hex, and joining bytes and
 * strings. It uses no process or network.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ToolKitlib;
using Xunit;

namespace DianBiao.Tests
{
    public class ToolKitTests
    {
        [Fact]
        public void HexTextAndBytes()
        {
            byte[] bytes = "68 32 0A".hexStringToByteArray();
            Assert.Equal(new byte[] { 0x68, 0x32, 0x0A }, bytes);
            Assert.Equal("68 32 0A", ToolKit.byteArrayToHexString(bytes, true));
            Assert.Equal("68320A", ToolKit.byteArrayToHexString(bytes, false));
            Assert.Equal("68 32", bytes.byteArrayToHexString(2));
            // A length of 0 covers the whole array.
            Assert.Equal("68 32 0A", bytes.byteArrayToHexString(0));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, ToolKit.stringToByteArray("0AFF", 16));
            // Called without a radix, "FFFF" gives the same bytes as base 16 would.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, ToolKit.stringToByteArray("FFFF"));
            // Each byte becomes its decimal text, concatenated: 0x3F is 63 and 0x0A is 10, giving
            // "6310".
            Assert.Equal("6310", ToolKit.hexStr2Str("3F0A"));
            Assert.Equal("AB", ToolKit.hexToASCII("4142").ToString());
        }

        [Fact]
        public void OddHexDigitCounts()
        {
            // With an odd number of digits, hexStringToByteArray pads the front with a zero, so
            // "ABC" becomes 0A BC, while stringToByteArray returns null.
            Assert.Equal(new byte[] { 0x0A, 0xBC }, "ABC".hexStringToByteArray());
            Assert.Null(ToolKit.stringToByteArray("ABC", 16));
        }

        [Fact]
        public void DecimalOctalAndBinaryText()
        {
            byte[] bytes = { 0, 5, 255 };
            Assert.Equal("0 5 255", ToolKit.byteArrayToDecString(bytes));
            // Extra and leading spaces between numbers are tolerated.
            Assert.Equal(bytes, ToolKit.decStringToByteArray(" 0  5 255"));
            // 255 is 3·64 + 7·8 + 7, so it is 377 in octal.
            Assert.Equal("0 5 377", ToolKit.byteArrayToOtcString(bytes));
            Assert.Equal(bytes, ToolKit.otcStringToByteArray("0 5 377"));
            Assert.Equal("00000000 00000101 11111111", ToolKit.byteArrayToBinString(bytes));
            Assert.Equal(bytes, ToolKit.binStringToByteArray("00000000 00000101 11111111"));
            // 256 does not fit in a byte.
            Assert.Throws<OverflowException>(() => ToolKit.decStringToByteArray("256"));
        }

        [Fact]
        public void Nibbles()
        {
            Assert.Equal(5, ToolKit.getHeight4(0x5A));
            Assert.Equal(10, ToolKit.getLow4(0x5A));
            Assert.Equal(0xA5, ToolKit.ToBinHL(0x5A));
        }

        [Fact]
        public void ByteOrder()
        {
            // Reverses the byte order of hex text, so 12 34 becomes 34 12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, ToolKit.ToLittleEndian("1234"));
            byte[] a = { 1, 2, 3 };
            // The array overload reverses in place and returns the same array.
            Assert.Same(a, ToolKit.ToLittleEndian(bytes_: a));
            Assert.Equal(new byte[] { 3, 2, 1 }, a);
            // The bytes are reversed to 0x12345678, which is 305419896 in decimal.
            Assert.Equal("305419896", ToolKit.interconvert(0, 0, "78563412"));
        }

        [Fact]
        public void FloatFromHexTextOrItsAsciiBytes()
        {
            Assert.Equal(1.0f, ToolKit.byteToFloat("0000803F"));
            // This overload takes the ASCII codes of the hex text, not the raw float bytes.
            Assert.Equal(1.0f, ToolKit.byteToFloat(bytes: Encoding.ASCII.GetBytes("0000803F")));
        }

        [Fact]
        public void BytesAndText()
        {
            byte[] bytes = ToolKit.listToBytes(new List<byte> { 0x41, 0x42 });
            Assert.Equal("AB", ToolKit.byteArrayToString(bytes, Encoding.ASCII));
            // A null list gives an empty array instead of an exception.
            Assert.Empty(ToolKit.listToBytes(null));
            Assert.Equal("ABCD", ToolKit.strsTostring(new[] { "AB", "CD" }));
        }
    }
}
