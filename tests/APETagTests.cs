/*
 * Checks APETag against tags built byte by byte and the example program against temporary files.
 * Item and Block assemble the APEv2 pieces. The constructor is given either a footer-ended tag
 * (true) or a header-led one (false), and the tests assert the string properties and ValuesCount.
 * GetBytes output is compared byte for byte. Program.Main runs with Console output captured.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using RenvaBex.Example;
using Xunit;

namespace RenvaBex.Tests
{
    public class APETagTests
    {
        // An item as APEv2 lays it out: value length (little-endian), 4 flag bytes, key, zero byte, value.
        private static byte[] Item(string key, string value)
        {
            // Only the low byte of the length is set, so values stay under 256 bytes;
            // Item("Title", "Hi") gives 2,0,0,0, four zero flag bytes, "Title\0Hi".
            return [(byte)value.Length, 0, 0, 0, 0, 0, 0, 0, .. Encoding.ASCII.GetBytes(key + "\0"), .. Encoding.ASCII.GetBytes(value)];
        }

        // A 32-byte header or footer: "APETAGEX", version 2000, size (0: APETag does not read it),
        // item count, flags whose last byte is given, 8 reserved bytes.
        private static byte[] Block(byte count, byte lastFlagsByte)
        {
            // 0xD0,0x07 is 2000 little-endian; the count sits at offset 16 and lastFlagsByte at
            // offset 23, where 0x80 is the header-present bit Program tests.
            return [.. Encoding.ASCII.GetBytes("APETAGEX"), 0xD0, 0x07, 0, 0, 0, 0, 0, 0, count, 0, 0, 0, 0, 0, 0, lastFlagsByte, .. new byte[8]];
        }

        [Fact]
        public void TextFieldsAreStoredUnderTheirNamesAndRemovedByNull()
        {
            APETag tag = new APETag();
            // The thirteen string properties are the text fields; setting each to its own name
            // makes every item findable as "Name\0Name".
            PropertyInfo[] fields = Array.FindAll(typeof(APETag).GetProperties(), p => p.PropertyType == typeof(string));
            Assert.Equal(13, fields.Length);
            foreach (PropertyInfo field in fields)
            {
                field.SetValue(tag, field.Name);
            }
            string written = Encoding.UTF8.GetString(tag.GetBytes());
            foreach (PropertyInfo field in fields)
            {
                Assert.Equal(field.Name, field.GetValue(tag));
                Assert.Contains(field.Name + "\0" + field.Name, written);
            }
            Assert.Equal(13, tag.ValuesCount);

            // A non-ASCII value checks that text survives the round trip through the property.
            tag.Title = "Été";
            Assert.Equal("Été", tag.Title);
            tag.Title = null;
            Assert.Null(tag.Title);
            // Null removes the item, so the count drops from 13 to 12.
            Assert.Equal(12, tag.ValuesCount);
        }

        [Fact]
        public void GetBytesWritesItemsInOrderThenFooter()
        {
            APETag tag = new APETag();
            tag.Title = "x";
            tag.Artist = "Bo";
            // Replacing Title keeps its first position, ahead of Artist, with the new value.
            tag.Title = "Hi";
            // The footer size 65 is two items (16 and 17 bytes) plus the 32-byte footer; the last
            // 12 bytes are zero flags and reserved.
            byte[] expected =
            [
                2, 0, 0, 0, 0, 0, 0, 0, .. "Title\0Hi"u8,
                2, 0, 0, 0, 0, 0, 0, 0, .. "Artist\0Bo"u8,
                .. "APETAGEX"u8, 0xD0, 0x07, 0, 0, 65, 0, 0, 0, 2, 0, 0, 0, .. new byte[12],
            ];
            Assert.Equal(expected, tag.GetBytes());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AppendedTagIsReadFromItsFooter(bool hasHeader)
        {
            byte[] bytes = hasHeader
                ? [.. Block(1, 0x80), .. Item("Title", "Hi"), .. Block(1, 0x80)]
                : [.. Item("Title", "Hi"), .. Block(1, 0)];
            APETag tag = new APETag(bytes, true);
            Assert.Equal("Hi", tag.Title);
            Assert.Equal(1, tag.ValuesCount);
        }

        [Fact]
        public void TagIsReadFromItsHeader()
        {
            APETag tag = new APETag([.. Block(2, 0x80), .. Item("Title", "Hi"), .. Item("Artist", "Bo")], false);
            Assert.Equal("Hi", tag.Title);
            Assert.Equal("Bo", tag.Artist);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(3, 2)]
        public void ReadingStopsAtDeclaredCountOrEndOfData(byte declared, int read)
        {
            // Declaring 3 items when only 2 follow shows reading ends with the data.
            APETag tag = new APETag([.. Block(declared, 0x80), .. Item("Title", "Hi"), .. Item("Artist", "Bo")], false);
            Assert.Equal(read, tag.ValuesCount);
        }

        [Theory]
        [InlineData(new byte[] { 200, 0, 0, 0 })]
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]
        public void ReadingStopsAtDamagedValueLengthKeepingEarlierItems(byte[] valueLength)
        {
            // A length of 200 runs past the data and 0xFFFFFFFF reads as -1; either way the Title
            // item before it is kept.
            APETag tag = new APETag([.. Block(2, 0x80), .. Item("Title", "Hi"), .. valueLength, 0, 0, 0, 0, .. "Artist\0Bo"u8], false);
            Assert.Equal("Hi", tag.Title);
            Assert.Equal(1, tag.ValuesCount);
        }

        [Fact]
        public void RepeatedKeyReplacesItsValueKeepingOtherItems()
        {
            // The later Title wins and the duplicate does not add to the count.
            APETag tag = new APETag([.. Block(3, 0x80), .. Item("Title", "Hi"), .. Item("Title", "Yo"), .. Item("Artist", "Bo")], false);
            Assert.Equal("Yo", tag.Title);
            Assert.Equal("Bo", tag.Artist);
            Assert.Equal(2, tag.ValuesCount);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExamplePrintsTagAtEndOfFile(bool hasHeader)
        {
            APETag tag = new APETag();
            tag.Artist = "Bo";
            tag.Title = "Hi";
            byte[] tagBytes = tag.GetBytes();
            byte[] footer = tagBytes[^32..];
            // Setting the header bit on the copy makes Program add 32 to the size and skip the
            // header it starts at.
            footer[23] = 0x80;
            string path = Path.GetTempFileName();
            // The three leading bytes make Program find the tag from the end rather than at offset
            // zero.
            File.WriteAllBytes(path, hasHeader ? [1, 2, 3, .. footer, .. tagBytes[..^32], .. footer] : [1, 2, 3, .. tagBytes]);
            StringWriter output = new StringWriter();
            Console.SetOut(output);

            Assert.Equal(0, Program.Main([path]));
            // Title prints before Artist despite being set second, since Program orders properties
            // by declaration.
            Assert.Equal("Title: Hi\nArtist: Bo\nItems: 2\n", output.ToString().Replace("\r\n", "\n"));
        }

        [Fact]
        public void ExampleRefusesFileWithoutTag()
        {
            string path = Path.GetTempFileName();
            // Sixty-four zero bytes hold no "APETAGEX" at the footer offset, so Main returns 1.
            File.WriteAllBytes(path, new byte[64]);
            Assert.Equal(1, Program.Main([path]));
        }
    }
}
