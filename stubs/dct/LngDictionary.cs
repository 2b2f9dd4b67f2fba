// Replacement of the outside library dct (the language dictionary), written for this project from
// its callers. The texts are the program's own data: one file per language, Languages\<shortCut>.txt
// beside the program, with one "key=text" line per key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace dct
{
    public class LangType
    {
        public string name { get; set; }
        public string shortCut { get; set; }
    }

    public class LngDictionary
    {
        public const string DEFAULT_LANGUAGE = "en-US";

        private ResourceDictionary resources;
        private string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

        /// <summary>
        /// The texts are kept in the given dictionary, which starts in the default language.
        /// </summary>
        public LngDictionary(ResourceDictionary resources)
        {
            this.resources = resources ?? new ResourceDictionary();
            SetLanguage(DEFAULT_LANGUAGE);
        }

        /// <summary>
        /// The text of the key in the current language, or the key itself where there is none.
        /// </summary>
        public string Translate(string key)
        {
            if (key != null && resources[key] is string text)
                return text;
            return key;
        }

        /// <summary>
        /// Loads the language's texts into the dictionary and returns it. An unknown language
        /// keeps the texts already loaded.
        /// </summary>
        public ResourceDictionary SetLanguage(string shortCut)
        {
            string path = Path.Combine(folder, shortCut + ".txt");
            if (File.Exists(path))
            {
                resources.Clear();
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                        resources[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return resources;
        }

        public List<LangType> GetLanguageList()
        {
            List<LangType> languages = new List<LangType>();
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.txt").OrderBy(x => x))
                {
                    string shortCut = Path.GetFileNameWithoutExtension(file);
                    languages.Add(new LangType() { name = new CultureInfo(shortCut).NativeName, shortCut = shortCut });
                }
            }
            return languages;
        }

        /// <summary>
        /// The name to show: the user's name where there is one, else the default name, each
        /// translated where it is a key.
        /// </summary>
        public string ExcludeTranslation(string nameUser, string name)
        {
            if (String.IsNullOrWhiteSpace(nameUser))
                return Translate(name);
            return Translate(nameUser);
        }

        /// <summary>
        /// The name to store: a text of the current language is stored as its key, so that it is
        /// shown in whatever language is chosen later; any other text as it is.
        /// </summary>
        public string ConvertTranslationToUserName(string text)
        {
            foreach (object key in resources.Keys)
            {
                if (text == resources[key] as string)
                    return key.ToString();
            }
            return text;
        }
    }
}
