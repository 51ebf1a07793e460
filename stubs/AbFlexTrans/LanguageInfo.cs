// Stand-in for the AbFlexTrans translation library, which no package registry serves: reads a
// language file of key=value lines, with only the members that TorviRix calls.
using System.Collections.Generic;
using System.IO;

namespace AbFlexTrans
{
    public class LanguageInfo
    {
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();

        public LanguageInfo(string fileName)
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    _entries[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        /// <summary>
        /// The text of key.
        /// </summary>
        public string GetEntry(string key)
        {
            return _entries[key];
        }
    }
}
