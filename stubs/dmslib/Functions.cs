// Replacement of the outside library dmslib (the monitoring system's library), written for this
// project from its callers: numbers typed by the user, IPv4 addresses and masks, and saving an
// object to a file (XML, or binary for .cyrarix files).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Serialization;

namespace dmslib
{
    public static class ConvertDouble
    {
        /// <summary>
        /// Parses a number with a point or a comma as the decimal mark and no thousands separators.
        /// Blank text, or anything but a number, gives false and 0.
        /// </summary>
        public static bool TryConvertToDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent;
            return double.TryParse(text.Replace(',', '.'), styles, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The value with a fixed number of decimals, a point as the decimal mark and no grouping.
        /// </summary>
        public static string ToString(double value, int decimals)
        {
            return ToDouble(value, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        public static double ToDouble(double value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }
    }

    public static class IPFunctions
    {
        /// <summary>
        /// A dotted IPv4 address: exactly four parts of one to three digits, each 0..255.
        /// </summary>
        public static bool CheckIpValidation(string ip)
        {
            uint address;
            return TryParseIp(ip, out address);
        }

        /// <summary>
        /// A valid IPv4 address whose bits are ones from the left, then zeros (at least one 1).
        /// </summary>
        public static bool CheckMaskValidation(string mask)
        {
            uint bits;
            if (!TryParseIp(mask, out bits) || bits == 0)
            {
                return false;
            }
            uint hostBits = ~bits;
            return (hostBits & (hostBits + 1)) == 0;
        }

        private static bool TryParseIp(string text, out uint address)
        {
            address = 0;
            if (text == null)
            {
                return false;
            }
            string[] parts = text.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (string part in parts)
            {
                if (part.Length < 1 || part.Length > 3)
                {
                    return false;
                }
                int octet = 0;
                foreach (char c in part)
                {
                    if (c < '0' || c > '9')
                    {
                        return false;
                    }
                    octet = octet * 10 + (c - '0');
                }
                if (octet > 255)
                {
                    return false;
                }
                address = (address << 8) | (uint)octet;
            }
            return true;
        }
    }

    public static class Serialization
    {
        /// <summary>
        /// Writes the object as XML in the given encoding (UTF-8 where none is given). Throws
        /// where the file cannot be written.
        /// </summary>
        public static void SerializeToXml<T>(string file, T obj, Encoding encoding)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StreamWriter writer = new StreamWriter(file, false, encoding ?? new UTF8Encoding(false)))
            {
                serializer.Serialize(writer, obj);
            }
        }

        /// <summary>
        /// Reads an XML file written by SerializeToXml with Encoding.Unicode (any encoding with a
        /// byte order mark is read too); null where the file is missing or not of the type.
        /// </summary>
        public static T DeSerializeFromXmlUnicode<T>(string file) where T : class
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StreamReader reader = new StreamReader(file, Encoding.Unicode, true))
                {
                    return serializer.Deserialize(reader) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the object in binary form; it and all it holds must be [Serializable]. Throws
        /// where the file cannot be written.
        /// </summary>
        public static void SerializeObject(string file, object obj)
        {
            using (FileStream stream = File.Create(file))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Reads a file written by SerializeObject; null where it is missing or not of the type.
        /// </summary>
        public static T DeserializeObject<T>(string file) where T : class
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    return new BinaryFormatter().Deserialize(stream) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
