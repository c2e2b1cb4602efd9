// Stand-in for the back-office server's database: the replacement server keeps all its data in one plain
// XML file. The seed (CashDeskSeed.xml) ships beside the assembly; the working copy's path comes from the
// environment variable CASHDESK_DATA (default: CashDeskData.xml beside the assembly), made from the seed
// when it does not exist (with the shipped help file beside it), so that each test or run can use its own copy.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CashDeskStandIns
{
    public static class DataStore
    {
        private static XDocument _document;
        private static string _loadedPath;
        private static readonly object _lock = new object();

        public static string SeedPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(DataStore).Assembly.Location), "CashDeskSeed.xml"); }
        }

        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("CASHDESK_DATA");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetDirectoryName(typeof(DataStore).Assembly.Location), "CashDeskData.xml")
                    : path;
            }
        }

        /// <summary>The root element of the working copy, loaded on first use (and again when the path changes).</summary>
        public static XElement Root
        {
            get
            {
                lock (_lock)
                {
                    string path = FilePath;
                    if (_document == null || _loadedPath != path)
                    {
                        if (!File.Exists(path))
                        {
                            File.Copy(SeedPath, path);
                            // the help file the seed names is looked up beside the working copy
                            string help = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "CashDeskHelp.html");
                            if (!File.Exists(help))
                            {
                                File.Copy(Path.Combine(Path.GetDirectoryName(SeedPath), "CashDeskHelp.html"), help);
                            }
                        }
                        _document = XDocument.Load(path);
                        _loadedPath = path;
                    }
                    return _document.Root;
                }
            }
        }

        /// <summary>The section element of that name under the root, created when missing.</summary>
        public static XElement Section(string name)
        {
            XElement section = Root.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                Root.Add(section);
            }
            return section;
        }

        /// <summary>The items of a section, e.g. Items("Users").</summary>
        public static System.Collections.Generic.IEnumerable<XElement> Items(string section)
        {
            return Section(section).Elements();
        }

        /// <summary>The item of a section whose attribute Id equals id, or null.</summary>
        public static XElement Find(string section, int id)
        {
            return Items(section).FirstOrDefault(e => (int?)e.Attribute("Id") == id);
        }

        /// <summary>One more than the highest Id of a section.</summary>
        public static int NextId(string section)
        {
            return Items(section).Select(e => (int?)e.Attribute("Id") ?? 0).DefaultIfEmpty(0).Max() + 1;
        }

        /// <summary>Writes the working copy back to its file.</summary>
        public static void Save()
        {
            lock (_lock)
            {
                if (_document != null)
                {
                    _document.Save(_loadedPath);
                }
            }
        }
    }
}
