/*
 * Looks up localized texts by file name, domain and number. Each file is read once, on first
 * request, into a dictionary keyed by domain and number packed into a long. That dictionary is
 * kept for the life of the process in a case-insensitive cache guarded by a lock. The culture
 * property maps the UI language to the enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Torvozo.Helpers.Generics;

namespace Torvozo.Internationalization
{
    /// <summary>
    /// The cultures the texts know; the default (first) one is used when a text has no other.
    /// </summary>
    public enum LocalizedCultureEnum
    {
        /// <summary>
        /// First member, so it is the default culture.
        /// </summary>
        En,
        De,
        Fr,
        It
    }

    /// <summary>
    /// Localized texts read from a plain data file: one text per line,
    /// "domain&lt;TAB&gt;number&lt;TAB&gt;text" ("\n" in the text is a line break, "\\" a backslash);
    /// empty lines and lines starting with '#' are skipped. A relative file name is looked up beside
    /// the program. Unknown domains or numbers give null.
    /// </summary>
    public class LocalizedText
    {
        public const string Colon = ":";
        /// <summary>
        /// Format strings for joining two texts.
        /// </summary>
        public const string StringConcatenationColon = "{0}: {1}";
        public const string StringConcatenationHyphen = "{0} - {1}";
        public const string StringConcatenationArrow = "{0} \u2192 {1}";
        public const string StringConcatenationCross = "{0} \u00D7 {1}";
        public const string StringConcatenationBrackets = "{0} ({1})";

        private readonly object _lock = new object();
        /// <summary>
        /// Maps a file name to its texts; names that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, Dictionary<long, string>> _files = new Dictionary<string, Dictionary<long, string>>(StringComparer.OrdinalIgnoreCase);

        public static LocalizedText MyInstance
        {
            // Shared instance, obtained from Singleton with a factory that creates it.
            get { return Singleton<LocalizedText>.GetInstance(() => new LocalizedText()); }
        }

        /// <summary>
        /// The culture of the texts, from the current UI culture (the default one when unknown).
        /// </summary>
        public LocalizedCultureEnum CurrentLocalizationCulture
        {
            get
            {
                LocalizedCultureEnum culture;
                // Example: "de" parses to De, while "ja" does not, so En is returned.
                string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // IsDefined rejects a numeric string that TryParse would otherwise accept as an
                // undefined value.
                if (Enum.TryParse<LocalizedCultureEnum>(language, true, out culture) && Enum.IsDefined(typeof(LocalizedCultureEnum), culture))
                {
                    return culture;
                }
                return default(LocalizedCultureEnum);
            }
        }

        public string GetLocalizedText(string fileName, int domain, int number)
        {
            Dictionary<long, string> texts = Load(fileName);
            string text;
            // Null when the file name is empty or the key is missing; a missing file yields an
            // empty set and so null as well.
            return texts != null && texts.TryGetValue(Key(domain, number), out text) ? text : null;
        }

        private static long Key(int domain, int number)
        {
            // The domain fills the high 32 bits and the number the low 32; the uint cast stops a
            // negative number from sign-extending over the domain. Example: domain 2, number 5
            // gives 0x0000000200000005, and number -1 fills only the low half.
            return ((long)domain << 32) | (uint)number;
        }

        private Dictionary<long, string> Load(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            lock (_lock)
            {
                Dictionary<long, string> texts;
                // A file is loaded only once; later calls return the cached set.
                if (_files.TryGetValue(fileName, out texts))
                {
                    return texts;
                }
                texts = new Dictionary<long, string>();
                // Relative names resolve against the application base directory, not the working
                // directory.
                string path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                // A missing file still caches an empty set, so a file added later is not seen by
                // this instance.
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // Lines are not trimmed, so a '#' after spaces does not mark a comment.
                        if (line.Length == 0 || line[0] == '#')
                        {
                            continue;
                        }
                        // At most three parts, so tabs inside the text stay in it.
                        string[] parts = line.Split(new char[] { '\t' }, 3);
                        int domain;
                        int number;
                        // Lines without three parts or with unparsable numbers are skipped; a
                        // repeated key keeps the last text.
                        if (parts.Length == 3 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out domain)
                            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        {
                            texts[Key(domain, number)] = Unescape(parts[2]);
                        }
                    }
                }
                _files[fileName] = texts;
                return texts;
            }
        }

        private static string Unescape(string text)
        {
            // Text without backslashes is returned as it is.
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            StringBuilder builder = new StringBuilder(text.Length);
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                // A backslash takes the next character: n gives a line break, t a tab, and
                // anything else stands for itself, so "\\" gives one backslash. A trailing lone
                // backslash is kept.
                if (c == '\\' && index + 1 < text.Length)
                {
                    char next = text[++index];
                    builder.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
