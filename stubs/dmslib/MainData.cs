// Replacement of the outside library dmslib (the monitoring system's library), written for this
// project from its callers: the constants, and the monitoring system's main configuration
// (cfg\dms.cfg, the XML form of MainData).
using System.IO;
using System.Xml.Serialization;

namespace dmslib
{
    public static class Constants
    {
        // Command-line prefixes; the value follows the prefix with no separator.
        public const string DMSCONFIG = "dmsconfig";
        public const string CYRARIX_MODE = "cyrarixmode";

        // The monitoring system's standard install folder; its configuration is cfg\dms.cfg below it.
        public const string DMS_MAIN_FOLDER = @"C:\DMS";

        public enum CYRARIXModes
        {
            QuickConfigTool,
            OperatorTool
        }
    }

    public class MainData
    {
        public string language { get; set; }
        public string mainDirectoryPath { get; set; }
        public string unitsFolder { get; set; }
    }

    public class SaveLoadMainData
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(MainData));

        /// <summary>
        /// Reads the configuration file. A relative (or missing) main directory is taken from the
        /// folder of the file, so "..", as in the standard layout main\cfg\dms.cfg, is the main
        /// folder. A missing or bad file throws.
        /// </summary>
        public MainData Load(string path)
        {
            MainData data;
            using (FileStream stream = File.OpenRead(path))
            {
                data = (MainData)serializer.Deserialize(stream);
            }
            string cfgFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            string main = string.IsNullOrWhiteSpace(data.mainDirectoryPath) ? ".." : data.mainDirectoryPath;
            if (!Path.IsPathRooted(main))
            {
                main = Path.GetFullPath(Path.Combine(cfgFolder, main));
            }
            data.mainDirectoryPath = main;
            return data;
        }
    }
}
