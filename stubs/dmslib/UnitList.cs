// Replacement of the outside library dmslib (the monitoring system's library), written for this
// project from its callers: the monitoring system's unit list (units\UnitList.txt) and the channel
// list of each unit, both kept as UTF-8 XML, and the reading of a channel's parameters string
// (with its colour part, "Color:#AARRGGBB").
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;

namespace dmslib
{
    [Serializable]
    public class UnitListType
    {
        public string id { get; set; }
        public string name { get; set; }
        public string nameUser { get; set; }
        public string nameTranslation { get; set; }
        public string connectionType { get; set; }
        public string ethIP { get; set; }
        public List<int> ethPorts { get; set; } = new List<int>();
        public string protocol { get; set; }
        public string manufacturer { get; set; }
        public bool isSelected { get; set; }
        public bool isOnline { get; set; }
        public int timeout { get; set; }
        public string comPortName { get; set; }
        public int comPortBaudRate { get; set; } = 9600;
        public Parity comPortParity { get; set; } = Parity.None;
        public int comPortDataBits { get; set; } = 8;
        public StopBits comPortStopBits { get; set; } = StopBits.One;
        public string channelListFilename { get; set; }
    }

    [Serializable]
    public class ChannelListType
    {
        public enum TypeOfChannel
        {
            Physical,
            Software
        }

        public enum DataTypes
        {
            Float32,
            dmVFloat,
            Total
        }

        public string name { get; set; }
        public string nameUser { get; set; }
        public string unit { get; set; }
        public TypeOfChannel channelType { get; set; }
        public string parameters { get; set; }
        public DataTypes DataType { get; set; }
        public string TotalSrcChannel { get; set; }
        public string TotalSrcUnit { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class UnitList
    {
        public enum OutputValueTypes
        {
            @bool
        }

        private static readonly XmlSerializer unitSerializer = new XmlSerializer(typeof(List<UnitListType>));
        private static readonly XmlSerializer channelSerializer = new XmlSerializer(typeof(List<ChannelListType>));

        private readonly dct.LngDictionary dictionary;

        public UnitList()
        {
        }

        public UnitList(dct.LngDictionary dictionary)
        {
            this.dictionary = dictionary;
        }

        /// <summary>
        /// Clears the list and fills it from the file. Returns "" or, for a missing or bad file,
        /// the error text (in the dictionary's language); never throws.
        /// </summary>
        public string ReadFromFile(string path, List<UnitListType> list, dct.LngDictionary dictionary)
        {
            dct.LngDictionary texts = dictionary ?? this.dictionary;
            list.Clear();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Text(texts, "FileNotFound") + ": " + path;
            }
            List<UnitListType> units = Read<UnitListType>(unitSerializer, path);
            if (units == null)
            {
                return Text(texts, "InvalidData") + ": " + path;
            }
            list.AddRange(units);
            return "";
        }

        public void WriteToFile(string path, List<UnitListType> list)
        {
            Write(unitSerializer, path, list ?? new List<UnitListType>());
        }

        /// <summary>
        /// The channel list of a unit, or null for a missing or bad file.
        /// </summary>
        public List<ChannelListType> ReadChannelList(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }
            return Read<ChannelListType>(channelSerializer, path);
        }

        public void WriteChannelListToFile(string path, List<ChannelListType> list)
        {
            Write(channelSerializer, path, list ?? new List<ChannelListType>());
        }

        /// <summary>
        /// True unless the parameters hold "Visible:False".
        /// </summary>
        public static bool GetVisibilityFromParameters(string parameters)
        {
            string value;
            if (TryGetPart(parameters, "Visible", out value) && value != null)
            {
                bool visible;
                if (bool.TryParse(value, out visible))
                {
                    return visible;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether the key is in the parameters; for @bool, whether it is there and true (a bare
        /// flag such as "IgnoreNegative" is true, "key:False" false). The value is a bool.
        /// </summary>
        public static bool GetFromParameters(string parameters, string key, OutputValueTypes type, out object value)
        {
            string text;
            bool found = TryGetPart(parameters, key, out text);
            bool flag = found && (text == null || string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase));
            value = flag;
            return flag;
        }

        /// <summary>
        /// Finds a part "key:value" or a bare "key" in a string such as
        /// "DataType:Float32,Visible:True,IgnoreNegative,"; the value of a bare key is null.
        /// </summary>
        private static bool TryGetPart(string parameters, string key, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(parameters) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            foreach (string part in parameters.Split(','))
            {
                int colon = part.IndexOf(':');
                string name = (colon < 0 ? part : part.Substring(0, colon)).Trim();
                if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = colon < 0 ? null : part.Substring(colon + 1).Trim();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The brush of the "Color:" part, or null where there is none or it is not a colour.
        /// </summary>
        public static Brush GetColorFromParameters(string parameters)
        {
            string value;
            if (!TryGetPart(parameters, "Color", out value) || string.IsNullOrEmpty(value))
            {
                return null;
            }
            try
            {
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
                brush.Freeze();
                return brush;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// "#AARRGGBB" for a solid brush, the form GetColorFromParameters reads; "" otherwise.
        /// </summary>
        public static string GetStringFromBrush(Brush brush)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null)
            {
                return "";
            }
            Color c = solid.Color;
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);
        }

        private static string Text(dct.LngDictionary dictionary, string key)
        {
            return dictionary != null ? dictionary.Translate(key) : key;
        }

        private static List<T> Read<T>(XmlSerializer serializer, string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return serializer.Deserialize(stream) as List<T>;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write(XmlSerializer serializer, string path, object list)
        {
            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                serializer.Serialize(writer, list);
            }
        }
    }
}
