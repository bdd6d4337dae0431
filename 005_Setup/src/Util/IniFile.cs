/*
 * Reads and writes INI key/value pairs in one of two modes, chosen by whether _iniString is set.
 * Instances built with a path go through the kernel32 private-profile functions on that file.
 * Instances from LoadFromString keep the text in memory: reads scan it line by line, and writes go
 * to WriteValueByIniString.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Util
{
    /// <summary>
    /// 简单的INI文件处理类
    /// </summary>
    public partial class IniFile
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);
        private string _path;
        /// <summary>
        /// Non-null only for instances from LoadFromString, and it switches every read and write to
        /// in-memory mode.
        /// </summary>
        private string _iniString;
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        public IniFile(string filePath)
        {
            Path = filePath;
        }

        /// <summary>
        /// Used only by LoadFromString, so Path stays null in string mode.
        /// </summary>
        private IniFile()
        {

        }

        public static IniFile LoadFromString(string iniContent)
        {
            if (string.IsNullOrEmpty(iniContent)) throw new ArgumentException("INI内容不能为空", nameof(iniContent));
            return new IniFile()
            {
                _iniString = iniContent
            };
        }
        /// <summary>
        /// 写入值
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="section"></param>
        public void WriteValue(string key, string value, string section = null)
        {
            if (_iniString == null)
            {
                // A zero return from the profile API means the write failed, and that is raised as
                // IOException.
                if (WritePrivateProfileString(section, key, value, Path) == 0)
                    throw new IOException("写入INI失败: " + Path);
            }
            else
                WriteValueByIniString(section, key, value);
        }

        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="defalutValue"></param>
        /// <returns></returns>
        public string ReadValue(string section, string key, string defalutValue = "")
        {
            if (_iniString == null)
            {
                // Values longer than the 255-character buffer come back truncated.
                var temp = new StringBuilder(255);
                GetPrivateProfileString(section, key, defalutValue, temp, 255, Path);
                return temp.ToString();
            }
            else
            {
                var result = ReadValueByIniString(section, key);
                if (result == null) result = defalutValue;
                return result;
            }
        }

        private string ReadValueByIniString(string section, string key)
        {
            using (var reader = new StringReader(_iniString))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The whole line must equal "[section]" exactly, so indented headers or spaces
                    // inside the brackets do not match.
                    if (line.Equals($"[{section}]", StringComparison.InvariantCulture))
                        break;
                }
                // The section was not found, so ReadValue falls back to the default.
                if (line == null) return null;
                while ((line = reader.ReadLine()) != null)
                {
                    // Reaching the next section header ends the search without a match.
                    if (line.TrimStart().StartsWith("[", StringComparison.Ordinal)) return null;
                    if (line.IndexOf('=') < 0) continue;
                    // Compares the trimmed text before the first '='. For "host = a=b", key "host"
                    // matches and the value is "a=b".
                    if (line.Remove(line.IndexOf('=')).Trim().Equals(key, StringComparison.InvariantCulture))
                    {
                        line = line.Substring(line.IndexOf('=') + 1).Trim();
                        break;
                    }

                }
                // line is the trimmed value on a match, or null once the text runs out.
                return line;
            }
        }
    }
}
