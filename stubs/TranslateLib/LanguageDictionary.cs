// Stand-in for the TranslateLib library (the controller's texts), which can't be had here.
// Get(key) gives the text for a key from the language file "Language.txt" beside the program
// (lines "key=text"), and the key itself when the file has no such key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TranslateLib
{
    public static class LanguageDictionary
    {
        private static readonly Assembly _program = Assembly.GetEntryAssembly() ?? typeof(LanguageDictionary).Assembly;

        public static string s_version = "V" + _program.GetName().Version;
        public static string s_release = File.GetLastWriteTime(_program.Location).ToString("yyyy-MM-dd");

        private static readonly Dictionary<string, string> _texts = _load(Path.Combine(AppContext.BaseDirectory, "Language.txt"));

        private static Dictionary<string, string> _load(string file)
        {
            var texts = new Dictionary<string, string>();
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                    {
                        texts[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                }
            }
            return texts;
        }

        public static string Get(string key)
        {
            return _texts.TryGetValue(key, out string text) ? text : key;
        }
    }
}
