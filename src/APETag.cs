/*
 * Holds a set of keyed items as raw bytes, reads them from a byte buffer, and writes them back as
 * items followed by a footer. The byte-array constructor finds a 32-byte block at either the start
 * or the end of the buffer. It takes the item count and flag bytes from that block, then parses
 * items until it reaches that count or the end of the data. Every text property goes through
 * SetTextValue and GetTextValue, which convert between strings and UTF-8 bytes in the shared
 * ordered dictionary. GetBytes writes the items in dictionary order, then a 32-byte footer, and no
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace RenvaBex
{
    public class APETag
    {
        private enum ContentType
        {
            UTF8 = 0,
            Binary = 1,
            Locator = 2,
        }
        /// <summary>
        /// One parsed or assigned entry: four flag bytes copied as read, the key, and the value
        /// kept as raw bytes whatever its content type.
        /// </summary>
        private class Item
        {
            public byte[] Flags = new byte[4];
            public string Key;
            public byte[] Value;
        }
        /// <summary>
        /// Keyed by item key with the default ordinal string comparison, so "Title" and "TITLE" are
        /// separate entries; insertion order decides the order in which GetBytes writes them.
        /// </summary>
        private OrderedDictionary<string, Item> _Items;

        public string Title
        {
            get { return GetTextValue("Title"); }
            set { SetTextValue("Title", value); }
        }

        public string Album
        {
            get { return GetTextValue("Album"); }
            set { SetTextValue("Album", value); }
        }
        public string Artist
        {
            get { return GetTextValue("Artist"); }
            set { SetTextValue("Artist", value); }
        }
        public string Comment
        {
            get { return GetTextValue("Comment"); }
            set { SetTextValue("Comment", value); }
        }
        public string Genre
        {
            get { return GetTextValue("Genre"); }
            set { SetTextValue("Genre", value); }
        }
        public string Subtitle
        {
            get { return GetTextValue("Subtitle"); }
            set { SetTextValue("Subtitle", value); }
        }
        public string Publisher
        {
            get { return GetTextValue("Publisher"); }
            set { SetTextValue("Publisher", value); }
        }
        public string Conductor
        {
            get { return GetTextValue("Conductor"); }
            set { SetTextValue("Conductor", value); }
        }
        public string Track
        {
            get { return GetTextValue("Track"); }
            set { SetTextValue("Track", value); }
        }
        public string Composer
        {
            get { return GetTextValue("Composer"); }
            set { SetTextValue("Composer", value); }
        }
        public string Copyright
        {
            get { return GetTextValue("Copyright"); }
            set { SetTextValue("Copyright", value); }
        }
        public string Year
        {
            get { return GetTextValue("Year"); }
            set { SetTextValue("Year", value); }
        }
        public string Language
        {
            get { return GetTextValue("Language"); }
            set { SetTextValue("Language", value); }
        }

        /// <summary>
        /// A null value deletes the entry. Any other value builds a fresh item with four zero flag
        /// bytes, so flags read from a buffer for that key are dropped. Assigning over an existing
        /// key keeps its position in the order.
        /// </summary>
        private void SetTextValue(string key, string value)
        {
            if (value == null)
            {
                if (_Items.ContainsKey(key))
                {
                    _Items.Remove(key);
                }
                return;
            }
            Item i = new Item();
            i.Key = key;
            i.Flags = new byte[4];
            i.Value = Encoding.UTF8.GetBytes(value);
            if (_Items.ContainsKey(key))
            {
                _Items[key] = i;
            }
            else
            {
                _Items.Add(key, i);

            }
        }

        /// <summary>
        /// Decodes the stored bytes as UTF-8 whatever the item flags say, and returns null rather
        /// than an empty string when the key is absent.
        /// </summary>
        private string GetTextValue(string key)
        {
            if (_Items.ContainsKey(key))
            {
                return Encoding.UTF8.GetString(_Items[key].Value);
            }
            return null;
        }

        public int ValuesCount
        {
            get { return _Items.Count; }
        }
        public APETag()
        {
            _Items = new OrderedDictionary<string, Item>();
        }

        /// <summary>
        /// With appended true, the 32-byte block is the last 32 bytes of the buffer; otherwise it
        /// is the first 32, after which reading simply continues at offset 32.
        /// </summary>
        public APETag(byte[] bytes, bool appended)
            : this()
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                if (appended)
                {
                    ms.Seek(-32, SeekOrigin.End);
                }
                // Skips the first 12 bytes of the block; 12 + 4 + 4 + 4 + 8 = 32 bytes in all, the
                // same size as the footer GetBytes writes.
                ms.Seek(12, SeekOrigin.Current);
                byte[] version = new byte[4];
                ms.Read(version, 0, 4);
                byte[] itemsCountBytes = new byte[4];
                ms.Read(itemsCountBytes, 0, 4);
                int itemsCount = ByteConverter.ToInt(itemsCountBytes, 0);
                byte[] flagsBytes = new byte[4];
                ms.Read(flagsBytes, 0, 4);
                ms.Seek(8, SeekOrigin.Current);
                if (appended)
                {
                    // The top bit of the last flag byte decides whether a 32-byte block also
                    // precedes the items, so that items start at 32 instead of 0. GetBytes writes
                    // zero flags, so its output read back with appended true starts at 0.
                    if ((flagsBytes[3] & 128) == 128)
                    {
                        ms.Seek(32, SeekOrigin.Begin);
                    }
                    else
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                    }
                }
                // A duplicate key replaces the earlier item without raising Count, so one more
                // item is read for each duplicate before the stated count is reached.
                while ((ms.Position < ms.Length) && (_Items.Count < itemsCount))
                {
                    Item i = new Item();
                    byte[] valueLengthBytes = new byte[4];
                    ms.Read(valueLengthBytes, 0, 4);
                    i.Flags = new byte[4];
                    ms.Read(i.Flags, 0, 4);
                    i.Key = string.Empty;
                    int c;
                    // Reads the key up to a zero byte. ReadByte returns -1 at the end of the
                    // stream, which also ends the loop. Each byte becomes one char directly.
                    while ((c = ms.ReadByte()) > 0)
                    {
                        i.Key += (char)c;
                    }
                    int valueLength = ByteConverter.ToInt(valueLengthBytes, 0);
                    // A negative length, or one longer than the bytes remaining, stops parsing and
                    // keeps the items read so far.
                    if (valueLength < 0 || valueLength > ms.Length - ms.Position)
                    {
                        break;
                    }
                    i.Value = new byte[valueLength];
                    ms.Read(i.Value, 0, valueLength);
                    _Items[i.Key] = i;
                }
            }
        }

        /// <summary>
        /// Each item is written as a 4-byte value length, its 4 flag bytes, the UTF-8 key, a zero
        /// byte, then the value. Example: key "Title" with value "Hi" gives 4 + 4 + 5 + 1 + 2 = 16
        /// bytes.
        /// </summary>
        public byte[] GetBytes()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                for (int i = 0; i < _Items.Count; i++)
                {
                    byte[] valueLengthBytes = ByteConverter.GetBytes((uint)this._Items.GetAt(i).Value.Value.Length);
                    ms.Write(valueLengthBytes, 0, valueLengthBytes.Length);
                    ms.Write(this._Items.GetAt(i).Value.Flags, 0, this._Items.GetAt(i).Value.Flags.Length);
                    byte[] keyBytes = Encoding.UTF8.GetBytes(this._Items.GetAt(i).Value.Key);
                    ms.Write(keyBytes, 0, keyBytes.Length);
                    ms.WriteByte(0);
                    ms.Write(this._Items.GetAt(i).Value.Value, 0, this._Items.GetAt(i).Value.Value.Length);
                }
                // The size counts the items plus the 32-byte footer but no header. For the
                // one-item example above it is 48, which is also the length of the returned array.
                uint tagSize = (uint)(ms.Length + 32);
                byte[] tagSizeBytes = ByteConverter.GetBytes(tagSize);
                byte[] itemsCountBytes = ByteConverter.GetBytes((uint)_Items.Count);
                // The flags and the eight reserved bytes are all zero, so the top flag bit the
                // constructor checks is clear.
                byte[] flagsAndReservedBytes = new byte[12];
                // A fixed 12 bytes written at the start of the footer, before size and count,
                // which is why the constructor skips 12 bytes first.
                byte[] preambleBytes = new byte[] { 0x41, 0x50, 0x45, 0x54, 0x41, 0x47, 0x45, 0x58, 0xD0, 0x07, 0x00, 0x00 };

                ms.Write(preambleBytes, 0, preambleBytes.Length);
                ms.Write(tagSizeBytes, 0, tagSizeBytes.Length);
                ms.Write(itemsCountBytes, 0, itemsCountBytes.Length);
                ms.Write(flagsAndReservedBytes, 0, flagsAndReservedBytes.Length);
                return ms.ToArray();
            }
        }
    }
}
