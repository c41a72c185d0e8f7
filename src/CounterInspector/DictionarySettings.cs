/*
 * Holds named settings as strings in a dictionary, parsed from one text with Load and written back
 * with Save. GetValue converts a stored string to the requested type on each read and returns the
 * given default when the name is missing or conversion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CounterExplorer.CounterInspector
{
    class DictionarySettings
    {
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        /// <summary>
        /// Entries are split on tab, newline and semicolon, and each entry must be exactly
        /// name=value. For "a=1;b=x=y;c=", only a is kept. Later duplicates overwrite earlier ones,
        /// and earlier entries are not cleared.
        /// </summary>
        public void Load(string allSettings)
        {
            var s = allSettings.Split(new char[] { '\t', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries).ToArray();
            foreach (var a in s)
            {
                string[] p = a.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2)
                {
                    string name = p[0].Trim();
                    if (name.Length != 0)
                        settings[name] = p[1].Trim();
                }

            }

        }
        /// <summary>
        /// Writes one pair per line with tab indentation, which Load reads back; a value containing
        /// '=', ';', a tab or a newline does not survive that round trip.
        /// </summary>
        public string Save()
        {
            return "\n\t\t" + string.Join("\n\t\t", settings.Select(x => x.Key + "=" + x.Value).ToArray()) + "\n\t";
        }

        /// <summary>
        /// Enum values match by case-insensitive name; other types go through Convert.ChangeType,
        /// which uses the current culture for numbers.
        /// </summary>
        public T GetValue<T>(string name, T defaultValue = default(T))
        {
            if (settings.ContainsKey(name))
            {
                try
                {
                    string s = settings[name];
                    if (typeof(T).IsEnum)
                    {
                        foreach (T p in Enum.GetValues(typeof(T)))
                        {
                            if (p.ToString().ToLower().Equals(s.Trim().ToLower()))
                                return p;
                        }
                        return defaultValue;
                    }
                    return (T)Convert.ChangeType(s, typeof(T));
                }
                catch
                {
                    return defaultValue;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A null value throws, since ToString is called on it.
        /// </summary>
        public void SetValue<T>(string name, T value)
        {
            settings[name] = value.ToString();
        }

    }
}
