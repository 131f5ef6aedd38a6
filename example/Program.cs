using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RenvaBex.Example
{
    /// <summary>
    /// Prints the text fields and item count of the APE tag at the end of a file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            byte[] file = File.ReadAllBytes(args[0]);
            int footer = file.Length - 32;
            if (footer < 0 || Encoding.ASCII.GetString(file, footer, 8) != "APETAGEX")
            {
                Console.Error.WriteLine(args[0] + " has no APE tag");
                return 1;
            }
            // The footer's size covers the items and the footer; a header adds 32 bytes before them.
            int tagSize = ByteConverter.ToInt(file, footer + 12);
            if ((file[footer + 23] & 128) == 128)
            {
                tagSize += 32;
            }
            APETag tag = new APETag(file.Skip(file.Length - tagSize).ToArray(), true);
            foreach (PropertyInfo property in typeof(APETag).GetProperties().Where(p => p.PropertyType == typeof(string)).OrderBy(p => p.MetadataToken))
            {
                object value = property.GetValue(tag);
                if (value != null)
                {
                    Console.WriteLine(property.Name + ": " + value);
                }
            }
            Console.WriteLine("Items: " + tag.ValuesCount);
            return 0;
        }
    }
}
