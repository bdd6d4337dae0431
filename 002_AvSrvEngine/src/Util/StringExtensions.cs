using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// Extensions for string class.
    /// </summary>
    public static class StringExtensions
    {
        public const string UrlSafeStart = "https://";
        public const string UrlStart = "http://";
        /// <summary>
        /// Ensures that message string ends with period - dot. Used for error messages etc.
        /// </summary>
        /// <param name="str">Given string.</param>
        public static string EnsureEndsWithDot(this string str, bool space = false)
        {
            // Null, empty and whitespace-only input all return an empty string, never null.
            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;

            if (!str.EndsWith("."))
            {
                if (space == false)
                    return str + ".";
                else
                    return str + ". "; // Dot with intended space
            }
            return str;
        }

        /// <summary>
        /// Add all strings to list unless some string already exists.
        /// </summary>
        /// <param name="strings">String list to modify.</param>
        /// <param name="stringsToAdd">Strings that will be add.</param>
        public static void AddIfUniqueRange(this List<string> strings, IEnumerable<string> stringsToAdd)
        {
            foreach (string s in stringsToAdd)
            {
                AddIfUnique(strings, s);
            }
        }

        /// <summary>
        /// Add strings to list unless that string allready exists.
        /// </summary>
        /// <param name="strings">String list to modify.</param>
        /// <param name="stringToAdd">String that will be add.</param>
        public static void AddIfUnique(this List<string> strings, string stringToAdd)
        {
            bool found = false;
            foreach (string s in strings)
            {
                // Duplicates are detected by current-culture, case-insensitive comparison, so
                // "Log" is not added when "log" is present.
                if (string.Equals(s, stringToAdd, StringComparison.CurrentCultureIgnoreCase))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
                strings.Add(stringToAdd);
        }

        /// <summary>
        /// Checks if contents are same in both lists.
        /// </summary>
        public static bool IsContentEqual(this List<string> strings, List<string> others, StringComparison comparisonType = StringComparison.InvariantCultureIgnoreCase)
        {
            // Two null lists compare as not equal.
            if (strings == null || others == null)
                return false;
            if (strings.Count != others.Count)
                return false;

            // Each value occurs as often in both lists under the given comparison.
            foreach (string s in strings)
            {
                if (strings.Count(o => string.Equals(o, s, comparisonType)) != others.Count(o => string.Equals(o, s, comparisonType)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if string container has contains any from enumerable.
        /// </summary>
        /// <param name="stringToCheck">String to check.</param>
        /// <param name="strings">Strings to seek.</param>
        public static bool ContainsAny(this String stringToCheck, IEnumerable<String> strings)
        {
            foreach (String s in strings)
            {
                if (stringToCheck.Contains(s))
                    return true;
            }
            return false;
        }

        public static bool Contains(this String value, char character)
        {
            foreach (char c in value)
            {
                if (c == character)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if string container has contains any from enumerable.
        /// </summary>
        /// <param name="strings">Strings to check.</param>
        /// <param name="value">String to seek.</param>
        public static bool ContainsAny(this IEnumerable<String> strings, string value)
        {
            foreach (String s in strings)
            {
                if (s.Contains(value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if string
        /// </summary>
        public static bool ContainsByContent(this IEnumerable<string> strings, string stringToCompare)
        {
            foreach(string s in strings)
            {
                if (s.IsContentEqualTo(stringToCompare))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if strings has same content.
        /// </summary>
        public static bool IsContentEqualTo(this string thisName, string nameToCompare)
        {
            // Equal if either the current-culture or the invariant-culture case-insensitive
            // comparison matches.
            return string.Equals(thisName, nameToCompare, StringComparison.CurrentCultureIgnoreCase) || 
                string.Equals(thisName, nameToCompare, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool ContainsCaseInsensitive(this string thisString, string value)
        {
            // An empty or null search value counts as contained, even in an empty or null string.
            if (string.IsNullOrEmpty(value))
                return true;

            if (string.IsNullOrEmpty(thisString))
                return false;

            // Tries both the current-culture and the invariant lowercasing, so culture-specific
            // casing rules still find a match.
            return thisString.ToLower().Contains(value.ToLower()) || thisString.ToLowerInvariant().Contains(value.ToLowerInvariant());
        }

        public static string ReplaceUrl(this string inWhat, string ifContainsThis, string replacement)
        {
            if (inWhat.Contains(ifContainsThis))
            {
                if (replacement.StartsWith(UrlSafeStart) == false && replacement.StartsWith(UrlStart) == false)
                    return UrlStart + replacement;
                else
                    return replacement;
            }
            else
                return inWhat;
        }

        public static string TrimUrl(this string url)
        {
            if (url.EndsWith("/"))
                url = url.Substring(0, url.Length - 1);

            // http and https
            if (url.ToLower().StartsWith(UrlStart))
                url = url.Substring(UrlStart.Length);

            if (url.ToLower().StartsWith(UrlSafeStart))
                url = url.Substring(UrlSafeStart.Length);

            // www:   
            if (url.ToLower().StartsWith("www."))
                return url.Substring(4);

            return url;
        }

        public static string GetDomain(this string url)
        {
            url = url.TrimUrl().ToLowerInvariant();

            if (url.Contains('/'))
                url = url.Substring(0, url.IndexOf('/'));

            if (url.Contains('?'))
                return url.Substring(0, url.IndexOf('?'));
            else
                return url;
        }


        /// <summary>
        /// Mask with bullets. Set numOfCharsToSkipFromBeggining to defines regular string values to skip in beginning.
        /// Returned masked string will have same length as initial one.
        /// </summary>
        public static string MaskString(this string stringToMask)
        {
            return stringToMask.MaskString('●');
        }

        /// <summary>
        /// Mask with bullets. Set numOfCharsToSkipFromBeggining to defines regular string values to skip in beginning.
        /// Returned masked string will have same length as initial one.
        /// </summary>
        public static string MaskString(this string stringToMask, char maskChar = '●')
        {
            if (!string.IsNullOrEmpty(stringToMask))
                return stringToMask.MaskString(0, maskChar);
            else
                return stringToMask;
        }

        /// <summary>
        /// Mask specified string from specified sequence lenght.
        /// </summary>
        /// <param name="numOfCharsToSkipFromBeggining">Sequence of chars to skip from beginning.</param>
        public static string MaskString(this string stringToMask, int numOfCharsToSkipFromBeggining, char maskChar = '●')
        {
            if (string.IsNullOrEmpty(stringToMask))
                return stringToMask;

            // A skip count that covers the whole string returns it unmasked.
            if (numOfCharsToSkipFromBeggining >= stringToMask.Length)
                return stringToMask;

            // A negative skip count masks from the first character.
            if (numOfCharsToSkipFromBeggining < 0)
                numOfCharsToSkipFromBeggining = 0;

            char[] charArray = stringToMask.ToCharArray();
            // Keeps the length unchanged. For example, "secret" with a skip of 2 becomes "se●●●●".
            for (int idx = numOfCharsToSkipFromBeggining; idx < stringToMask.Length; idx++)
            {
                charArray[idx] = maskChar;
            }

            return new string(charArray);
        }

        /// <summary>
        /// Count characters in string.
        /// </summary>
        /// <param name="text">Text to count.</param>
        /// <param name="c">Char to find.</param>
        public static int CountCharacters(this string text, char c)
        {
            int result = 0;

            foreach (char chr in text)
            {
                if (c.Equals(chr))
                    result++;
            }

            return result;
        }

        /// <summary>
        /// Returns string with only digits found in given string.
        /// </summary>
        public static string GetOnlyNumbers(this string text)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // char.IsNumber also accepts non-ASCII digits and numeric symbols, not only 0-9.
                if (char.IsNumber(c))
                    builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Ensures that message string ends with two dots. Used for error messages etc.
        /// </summary>
        /// <param name="str">Given string.</param>
        public static string EnsureEndsWithTwoDots(this string str, bool space = false)
        {
            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;

            // Despite the name, this appends a colon, not two periods.
            if (!str.EndsWith(":"))
            {
                if (space == false)
                    return str + ":";
                else
                    return str + ": "; // Colon with intended space
            }
            return str;
        }

        /// <summary>
        /// Escape string for xml markup characters ( &amp; &lt; &gt; " )
        /// </summary>
        public static string EscapeXml(this string xmlString)
        {
            StringBuilder sb = new StringBuilder(xmlString);
            sb.Replace("&", "&amp;");
            sb.Replace("\"", "&quot;");
            sb.Replace("<", "&lt;");
            sb.Replace(">", "&gt;");
            return sb.ToString();
        }

        /// <summary>
        /// Removes characters that are not valid in xml.
        /// </summary>
        public static string CleanInvalidXmlChars(this string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
                return xmlString;

            // From xml spec valid chars: 
            // #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]  
            // any Unicode character, excluding the surrogate blocks, FFFE, and FFFF. 
            // [#x10000-#x10FFFF] stands in a string as a surrogate pair, which is kept; an unpaired
            // surrogate is removed with every character outside the other ranges.
            string re = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]";
            return Regex.Replace(xmlString, re, "");
        }        

        /// <summary>
        /// Escapes <paramref name="str"/> to MySql format.
        /// </summary>
        public static string EscapeMySql(this string str)
        {
            // Doubles backslashes, which MySql reads as escapes, and single quotes.
            return str.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns if <paramref name="str"/> is valid e-mail address.
        /// </summary>
        public static bool IsEmailValid(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            Regex emailRgx = new Regex(@"^[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$");
            return emailRgx.Match(str).Success;
        }

        /// <summary>
        /// Squash path full squash path with root path.
        /// </summary>
        public static string SquashPath(this string path, int desiredLenght)
        {
            // A path that already fits is returned unchanged.
            if (path.Length <= desiredLenght)
                return path;

            StringBuilder builder = new StringBuilder(path);
            int last = path.LastIndexOfAny(new[] { '\\', '/' });

            // A last separator at index 2 or before (or none) means only a root such as "C:\file"
            // exists, so nothing can be shortened.
            if (last <= 2)
                return path;

            // For example, "C:\dir\sub\file.txt" (19 chars, last separator at index 10) with a
            // desired length of 15 gives fileNameLen 12. The prefix is cut to 3, giving
            // "C:\...\file.txt".
            int fileNameLen = path.Length - last + 3;
            if (builder.Length > desiredLenght - fileNameLen - 3 && desiredLenght > fileNameLen)
                builder.Length = desiredLenght - fileNameLen;
            else
                builder.Length = 6;

            builder.Append("...");
            builder.Append(path.Substring(last));

            return builder.ToString();
        }

        /// <summary>
        /// Iterative backtracking over (input position, pattern position) states. Every pushed
        /// state sits on a multiple wildcard or at the end of the pattern.
        /// </summary>
        public static bool IsWildcardMatch(string input, string pattern, char singleWildcard, char multipleWildcard)
        {
            // Sized for every possible state; memory grows with input length times pattern length.
            var stack = new int[(input.Length + 1) * (pattern.Length + 1)];
            var stackDepth = new int[stack.Length];
            var stackIndex = -1;
            // Each state is pushed at most once, which keeps the search from repeating work on
            // patterns with several multiple wildcards.
            var visited = new bool[input.Length + 1, pattern.Length + 1];

            var strIndex = 0;
            var patIndex = 0;

            // Advance where the pattern and input are equal and are not wildcards.
            while (strIndex < input.Length && patIndex < pattern.Length && pattern[patIndex] != multipleWildcard &&
                (input[strIndex] == pattern[patIndex] || pattern[patIndex] == singleWildcard))
            {
                strIndex++;
                patIndex++;
            }

            // A mismatch in the literal prefix leaves the stack empty, so the method returns
            // false.
            if (patIndex == pattern.Length || pattern[patIndex] == multipleWildcard)
            {
                visited[strIndex, patIndex] = true;
                stack[++stackIndex] = strIndex;
                stackDepth[stackIndex] = patIndex;
            }

            while (stackIndex >= 0)
            {
                strIndex = stack[stackIndex];
                patIndex = stackDepth[stackIndex--];
                if (strIndex == input.Length && patIndex == pattern.Length)
                {
                    return true;
                }

                // Tries every split where the multiple wildcard absorbs input[strIndex..i-1] and
                // matching continues after the wildcard.
                for (var i = strIndex; i <= input.Length; i++)
                {
                    var incStrIndex = i;
                    var incPatIndex = patIndex + 1;

                    // A trailing multiple wildcard absorbs the rest of the input.
                    if (incPatIndex == pattern.Length)
                    {
                        incStrIndex = input.Length;
                    }
                    else
                    {
                        // Advance where the pattern and input are equal and are not wildcards.
                        while (incStrIndex < input.Length && incPatIndex < pattern.Length &&
                            pattern[incPatIndex] != multipleWildcard && (input[incStrIndex] == pattern[incPatIndex] ||
                            pattern[incPatIndex] == singleWildcard))
                        {
                            incStrIndex++;
                            incPatIndex++;
                        }
                    }

                    // Only full matches and stops at the next multiple wildcard are pushed; a stop
                    // on a literal mismatch is a dead end.
                    if ((incPatIndex == pattern.Length && incStrIndex == input.Length) ||
                        (incPatIndex < pattern.Length && pattern[incPatIndex] == multipleWildcard))
                    {
                        if (!visited[incStrIndex, incPatIndex])
                        {
                            visited[incStrIndex, incPatIndex] = true;
                            stack[++stackIndex] = incStrIndex;
                            stackDepth[stackIndex] = incPatIndex;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the string against a given pattern.
        /// </summary>
        /// <param name="input">The string.</param>
        /// <param name="pattern">The pattern to match, where "*" means any sequence of characters, and "?" means any single character.</param>
        /// <returns><c>true</c> if the string matches the given pattern; otherwise <c>false</c>.</returns>
        public static bool IsWildcardMatch(this string input, string pattern)
        {
            // "?" matches exactly one character and "*" matches any run, including an empty one.
            // For example, "abc" matches "a*c" and "a?c" but not "a?".
            return IsWildcardMatch(input, pattern, '?', '*');
        }
    }
}
