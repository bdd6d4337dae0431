/*
 * Keeps a list of file-extension patterns, each with a checked flag, and converts it to and from
 * the forms other code uses. The default constructor fills the list from a built-in table of
 * dotted patterns such as ".EXE*" or ".MD?", all checked. The string constructor rebuilds a list
 * from the "NAME|True:NAME|False" text that ToString writes. Only checked entries reach
 * ToStringArray, ToAllowedExtensionsString and Contains, so unchecking an entry leaves it out of
 * every output without deleting it.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using AvSrvEngine.Util;

namespace AvSrvEngine
{
    /// <summary>
    /// One extension pattern and whether it is active.
    /// </summary>
    public class Extension
    {
        public string Name;
        public bool Checked;

        /// <summary>
        /// Names passed here keep their case; only the two-argument constructor uppercases, so
        /// entries made by Extensions.Add keep the caller's case.
        /// </summary>
        public Extension(string name)
        {
            Name = name;
            Checked = true;
        }

        public Extension(string name, bool isChecked)
        {
            // Uppercases names restored from serialized text; a null name throws here.
            Name = name.ToUpper();
            Checked = isChecked;
        }

        /// <summary>
        /// Compares names only, ignoring case; Checked is not compared, unlike IsIdentical.
        /// </summary>
        public bool Equals(Extension value)
        {
            if (value == null)
                return false;

            return Name.Equals(value.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Extensions.Equals uses this, so two lists that differ only in one entry's checked flag
        /// are not equal.
        /// </summary>
        public bool IsIdentical(Extension value)
        {
            if (value == null) return false;
            return Name.Equals(value.Name, StringComparison.InvariantCultureIgnoreCase)
                   && value.Checked == Checked;
        }

        /// <summary>
        /// The value is uppercased and passed with Name to IsWildcardMatch, which does the actual
        /// comparison.
        /// </summary>
        public bool Equals(string value)
        {
            if (value == null)
                return false;

            return value.ToUpper().IsWildcardMatch(Name);
        }

        /// <summary>
        /// Turns the name into a search mask, e.g. "EXE" gives "*.EXE" and "BAK." gives "*BAK.".
        /// </summary>
        public string ToMask()
        {
            // A null or empty name is returned as it is.
            if (string.IsNullOrEmpty(Name))
                return Name;

            // A lone "." gives an empty mask.
            if (Name == ".")
                return "";

            if (Name[Name.Length - 1] != '.')
                return "*." + Name;

            return "*" + Name;
        }
    }

    /// <summary>
    /// Describe file extensions list and corresponding operations.
    /// </summary>
    public class Extensions : IEnumerable<Extension>
    {
        /// <summary>
        /// Default patterns, uppercase with a leading dot; some contain '*' or '?'.
        /// </summary>
        private static string[] ExtensionStrings = new string[]
        {
            ".",
            ".?HT*",
            ".386",
            ".ACM",
            ".ADE",
            ".ADP",
            ".ANI",
            ".APK",
            ".APP",
            ".ASD",
            ".ASF",
            ".ASP",
            ".ASX",
            ".AWX",
            ".AX",
            ".BAS",
            ".BAT",
            ".BIN",
            ".BOO",
            ".CDF",
            ".CHM",
            ".CLASS",
            ".CMD",
            ".CNV",
            ".COM",
            ".CPL",
            ".CPX",
            ".CRT",
            ".CSH",
            ".DEX",
            ".DLL",
            ".DLO",
            ".DO*",
            ".DRV",
            ".EMF",
            ".EML",
            ".EXE*",
            ".FAS",
            ".FLT",
            ".FOT",
            ".HLP",
            ".HT*",
            ".INF",
            ".INI",
            ".INS",
            ".ISP",
            ".J2K",
            ".JAR",
            ".JFF",
            ".JFI",
            ".JFIF",
            ".JIF",
            ".JMH",
            ".JNG",
            ".JP2",
            ".JPE",
            ".JPEG",
            ".JPG",
            ".JS*",
            ".JSE",
            ".LNK",
            ".LSP", 
            ".MD?",
            ".MDB",
            ".MOD",
            ".MS?",
            ".NWS",
            ".OBJ",
            ".OCX",
            ".OLB",
            ".OSD",
            ".OV?",
            ".PCD",
            ".PDF",
            ".PDR",
            ".PGM",
            ".PHP",
            ".PIF",
            ".PKG",
            ".PL*",
            ".PNG",
            ".POT*",
            ".PPAM",
            ".PPS*",
            ".PPT*",
            ".PRG",
            ".RAR",
            ".REG",
            ".RPL",
            ".RTF",
            ".SBF",
            ".SCR",
            ".SCRIPT",
            ".SCT",
            ".SH",
            ".SHA",
            ".SHB",
            ".SHS",
            ".SHTM*",
            ".SIS",
            ".SLD?",
            ".SPL",
            ".SWF",
            ".SYS",
            ".TLB",
            ".TSP",
            ".TTF",
            ".URL",
            ".VB?",
            ".VCS",
            ".VLM",
            ".VXD",
            ".VXO",
            ".WIZ",
            ".WLL",
            ".WMD",
            ".WMF",
            ".WMS",
            ".WMZ",
            ".WPC",
            ".WSC",
            ".WSF",
            ".WSH",
            ".WWK",
            ".XAR",
            ".XL*",
            ".XML",
            ".XXX", 
            ".ZIP"
        };

        /// <summary>
        /// Backing list; Items returns it directly, so callers can change it in place.
        /// </summary>
        private List<Extension> _extensions = new List<Extension>();

        public Extensions()
        {
            foreach (var e in ExtensionStrings)
            {
                _extensions.Add(new Extension(e));
            }
        }

        /// <summary>
        /// Parses "NAME|State" pairs joined by ':', e.g. ".EXE|True:.DLL|False" gives two entries.
        /// Pieces without exactly one '|' are skipped, and a state other than True or False makes
        /// Convert.ToBoolean throw. Null or empty text gives an empty list, not the defaults.
        /// </summary>
        public Extensions(string serializedString)
        {
            if (string.IsNullOrEmpty(serializedString))
                return;

            var parts = serializedString.Split(':');
            foreach (var part in parts)
            {
                var nameAndState = part.Split('|');
                if (nameAndState == null || nameAndState.Length != 2)
                    continue;

                _extensions.Add(new Extension(nameAndState[0], Convert.ToBoolean(nameAndState[1])));
            }
        }

        /// <summary>
        /// Adds a leading dot when it is missing ("exe" becomes ".exe") and does not check for
        /// duplicates; an empty string throws on extension[0].
        /// </summary>
        public void Add(string extension)
        {
            if (extension[0] != '.')
                extension = '.' + extension;

            _extensions.Add(new Extension(extension));
        }

        /// <summary>
        /// Removes every entry whose name is equal ignoring case; no dot is added and no wildcard
        /// is applied, so "exe" does not remove ".EXE".
        /// </summary>
        public void Remove(string extension)
        {
            _extensions.RemoveAll(e => string.Equals(e.Name, extension, StringComparison.CurrentCultureIgnoreCase));
        }

        public List<Extension> Items
        {
            get { return _extensions; }
        }

        public override string ToString()
        {
            var extensionsBuilder = new StringBuilder();
            foreach(var Extension in _extensions)
            {
                // Writes the format the string constructor reads; bool prints as "True" or
                // "False".
                extensionsBuilder.AppendFormat("{0}|{1}:", Extension.Name, Extension.Checked);
            }

            //remove last ':'
            if (extensionsBuilder.Length > 0)
            {
                extensionsBuilder.Length--;
            }

            return extensionsBuilder.ToString();
        }

        public string[] ToStringArray(bool mask=false)
        {
            // The array is sized to the checked count; i walks all entries and j fills only the
            // checked ones.
            var result = new string[_extensions.Where(e => e.Checked).Count()];
            for (int i = 0, j = 0; i < _extensions.Count && j < result.Length; ++i)
            {
                if (!_extensions[i].Checked)
                    continue;

                result[j++] = mask ? _extensions[i].ToMask() : _extensions[i].Name;
            }
            return result;
        }

        /// <summary>
        /// Builds a semicolon list from the checked patterns with '*' and '?' removed and a dot
        /// ensured. For example, ".EXE*", ".?HT*" and ".MD?" give ".EXE;.HT;.MD". Entries that are
        /// ".", empty or a single space are skipped.
        /// </summary>
        public string ToAllowedExtensionsString()
        {
            var result = "";
            foreach(var extension in _extensions)
            {
                if (!extension.Checked)
                    continue;

                var name = extension.Name;
                if (name == "." || name.Length == 0 || name == " ")
                    continue;

                if (!name.StartsWith("."))
                    name = "." + name;

                name = name.Replace("*", "");
                name = name.Replace("?", "");

                if (result.Length == 0)
                    result = name;
                else
                    result = string.Format("{0};{1}", result, name);
            }

            return result;
        }



        /// <summary>
        /// Needs equal counts, then an identical entry (same name ignoring case, same checked flag)
        /// here for each entry in value. Order does not matter.
        /// </summary>
        public bool Equals(Extensions value)
        {
            if (value == null)
                return false;

            if (value.Items.Count != _extensions.Count)
                return false;

            //check if both having same items
            foreach (var item in value.Items)
            {
                if (!_extensions.Any(item.IsIdentical))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when any checked entry matches through Extension.Equals(string).
        /// </summary>
        public bool Contains(string value)
        {
            return _extensions.Any(e => e.Checked && e.Equals(value));
        }

        #region IEnumerable<Extension> Members

        public IEnumerator<Extension> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion IEnumerable<Extension> Members
    }
}
