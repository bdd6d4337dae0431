using System;
using System.Collections.Generic;
using System.IO;

namespace Util
{
    public partial class IniFile
    {
        /// <summary>
        /// In-memory counterpart of ReadValueByIniString: sets the key in the section of the INI text,
        /// adding the key or the section when it is absent.
        /// </summary>
        private void WriteValueByIniString(string section, string key, string value)
        {
            var lines = new List<string>();
            using (var reader = new StringReader(_iniString))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }
            // The header must match exactly, with no spaces inside or around the brackets. A
            // header written as " [s]" is not found, so a second [s] section is appended.
            int start = lines.FindIndex(l => l.Equals($"[{section}]", StringComparison.InvariantCulture));
            if (start < 0)
            {
                lines.Add($"[{section}]");
                start = lines.Count - 1;
            }
            int end = start + 1;
            // The section runs to the next line that starts with '[' after leading whitespace, or
            // to the end of the text.
            for (; end < lines.Count && !lines[end].TrimStart().StartsWith("[", StringComparison.Ordinal); end++)
            {
                // Spaces around the name before '=' are ignored, so "a = 1" matches key "a". Only
                // the first match is replaced.
                if (lines[end].IndexOf('=') >= 0 && lines[end].Remove(lines[end].IndexOf('=')).Trim().Equals(key, StringComparison.InvariantCulture))
                {
                    lines[end] = $"{key}={value}";
                    _iniString = string.Join(Environment.NewLine, lines);
                    return;
                }
            }
            // A new key goes after the section's last line and before the next header. Lines are
            // rejoined with Environment.NewLine, whatever endings the text had before.
            lines.Insert(end, $"{key}={value}");
            _iniString = string.Join(Environment.NewLine, lines);
        }
    }
}
