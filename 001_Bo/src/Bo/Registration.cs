/*
 * Registers a product key with the back office at LabelSetup.BackofficeLink and keeps a local copy
 * of it. Key and hash are stored under HKCU\Software\<LabelNameNoSpace>, with file copies in
 * Helper.AppData, and the hash is derived from the key plus Helper.ComputerId. RegisterCopy stores
 * key and hash and then calls EnableKey to announce the activation. CheckIfRegistered later
 * rebuilds the hash, compares it with the stored one and asks the server, falling back to Helper's
 * offline record when no definite answer arrives. OnlineCheckKey is a separate exchange: its
 * request and reply are masked with Xor, and the reply is checked against Sha256encrypt.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Helper;
using Microsoft.Win32;
using Setup;

namespace Bo
{
    /// <summary>
    /// Class Registration.
    /// </summary>
    public class Registration
    {
        /// <summary>
        /// Online checks the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>System.Tuple&lt;System.String, System.Double&gt;.</returns>
        public static Tuple<string, double> OnlineCheckKey(string key)
        {
            // Malformed keys are rejected before any network traffic, with days set to -1.
            if (!CheckKeyFormat(key))
                return new Tuple<string, double>("key-format-not-valid", -1);

            // Runs RegisterKeyOnline up to six times (i from 0 through 5) and stops at the first
            // answer whose reason is not blank. A missing response stream gives a null reason and
            // so another attempt. An exception from RegisterKeyOnline is not caught here, so it
            // ends the loop at once and reaches the caller.
            for (var i = 0; i <= 5; i++)
            {
                var result = RegisterKeyOnline(key);
                if (!string.IsNullOrWhiteSpace(result.Item1))
                    return result;
            }
            // Six blank answers yield a null reason with -1 days, which callers can tell apart
            // from the string reasons returned elsewhere.
            return new Tuple<string, double>(null, -1);
        }

        public static bool CheckKeyFormat(string key)
        {
            // Requires exactly 29 characters with '-' at indexes 5, 11 and 17, e.g.
            // "AAAAA-BBBBB-CCCCC-DDDDDDDDDDD". Other characters are not checked, and a null key
            // throws NullReferenceException here.
            if (key.Length != 29) return false;
            if (!IsIndexOfSeparator(key)) return false;
            return true;
        }

        private static Tuple<string, double> RegisterKeyOnline(string key)
        {
            var computerId = Helper.Helper.ComputerId;
            // Key and computer id are masked with Xor and then URL-encoded, since masked
            // characters can fall outside what a form body carries as-is.
            var encodedKey = Xor(key);
            var encodedId = Xor(computerId);
            var data = string.Format("FAlt_10={0}&key={1}&FAlt_2={2}", LabelSetup.LabelId, HttpUtility.UrlEncode(encodedKey), HttpUtility.UrlEncode(encodedId));
            var request = (HttpWebRequest)WebRequest.Create(LabelSetup.BackofficeLink);
            request.Method = WebRequestMethods.Http.Post;
            // ContentLength is taken from these ASCII bytes, so it matches exactly what is written
            // to the request stream below.
            var payLoad = Encoding.ASCII.GetBytes(data);
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = payLoad.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(payLoad, 0, payLoad.Length);
                requestStream.Close();
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream, Encoding.Default))
                            {
                                var responseStr = reader.ReadToEnd();
                                var expectedHash = Sha256encrypt(key, computerId);
                                // Expects a reply of the form "<hash>;<masked payload>". Empty
                                // pieces are dropped, so a reply with fewer than two pieces makes
                                // parts[1] throw IndexOutOfRangeException out of this method.
                                var parts = responseStr.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                                var returnedHash = parts[0];
                                // Xor undoes the server's masking because XOR with the same
                                // constant is its own inverse. The unmasked payload must be
                                // "<reason>|<days>".
                                var values = Xor(parts[1]).Split('|');
                                if (values.Length != 2)
                                    return new Tuple<string, double>("invalid-response", -1);

                                var reason = values[0];
                                double days;
                                // If days does not parse in the current culture, TryParse leaves
                                // it at 0 and the reply still counts.
                                double.TryParse(values[1], out days);
                                // The returned hash must equal the SHA-256 hex of key plus
                                // computer id, compared without regard to case. On a mismatch the
                                // reason is replaced but the days value is kept.
                                if (!string.Equals(returnedHash, expectedHash, StringComparison.CurrentCultureIgnoreCase))
                                    reason = "key-hash-not-valid";

                                return new Tuple<string, double>(reason, days);
                            }
                        }

                        // With no response stream the reason is null, which OnlineCheckKey treats
                        // as a reason to try again.
                        return new Tuple<string, double>(null, -1);
                    }
                }
            }
        }

        private static bool IsIndexOfSeparator(string key)
        {
            // Only indexes 5, 11 and 17 are inspected; every other position falls through the
            // switch. CheckKeyFormat has already fixed the length at 29, so these indexes always
            // exist there; a shorter string would simply skip them and pass.
            for (var x = 0; x < key.Length; x++)
            {
                switch (x)
                {
                    case 5:
                    case 11:
                    case 17:
                        {
                            if (key[x] != '-')
                                return false;
                            break;
                        }
                }
            }
            return true;
        }
        /// <summary>
        /// Checks if registered.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <returns>True or false.</returns>
        public static bool CheckIfRegistered(out string reason)
        {
            // Checks run in this order: stored key, stored hash, local hash match, online check.
            // Each failure sets its own reason.
            var keyFromRegister = RegisteredKey;
            if (keyFromRegister == null)
            {
                reason = "no key"; // unregistered,
                return false;
            }

            var hash = RegisteredHash;
            if (hash == null)
            {
                reason = "no hash";
                return false;
            }

            var strMac = Helper.Helper.ComputerId;

            // The expected hash is CreateHash turned into a decimal byte string, the same form
            // RegisterCopy saved. A key copied to a machine with a different ComputerId therefore
            // fails as "invalid-license".
            var regHash = ByteArrToString(CreateHash(keyFromRegister.ToString(), strMac));

            // The stored hash is cast to string, so a registry value of another type throws
            // InvalidCastException.
            if (!((string)hash).Equals(regHash, StringComparison.InvariantCulture))
            {
                reason = string.Format("invalid-license");
                return false;
            }

            // Allows five online attempts, starting from zero. The error flag comes back true only
            // when the server answered "valid" or "expired", that is, when a definite answer
            // arrived.
            var valid = IsRegisteredOnline(keyFromRegister.ToString(), 5, 0, out reason, out var error);
            if (error)
            {
                // A definite answer is recorded offline and returned unchanged. The reason is
                // empty for "valid" and "keyexpired" for "expired".
                Helper.Helper.SaveRegistrationOffline(valid);
                return valid;
            }
            // Without a definite answer (all attempts failed or the reply was unknown), the online
            // result is ignored and the saved offline state decides. When that is false, the
            // reason left by the online check, such as "keyvalidatingerror", is what the caller
            // sees.
            valid = Helper.Helper.TryReadRegistrationOffline();
            if (!valid) return false;
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Posts key, label id, application version and computer id with a 10 second timeout, and
        /// retries by calling itself with tries carried along.
        /// </summary>
        private static bool IsRegisteredOnline(string key, int maxTries, int tries, out string reason, out bool error)
        {
            error = false;
            var macaddress = Helper.Helper.ComputerId;
            var request = WebRequest.Create(LabelSetup.BackofficeLink);
            var data = Encoding.UTF8.GetBytes(
                $"key={key}&FAlt_10={LabelSetup.LabelId}&ep={Helper.Helper.ApplicationVersion}&FAlt_2={macaddress}"
            );
            request.Method = WebRequestMethods.Http.Post;
            request.Timeout = 10000; //10 secs
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;
            try
            {
                var requestStream = request.GetRequestStream();
                requestStream.Write(data, 0, data.Length);

                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        var reader = new StreamReader(stream);
                        var responseStr = reader.ReadToEnd().Trim();
                        // error is set for either definite reply before the branches below return.
                        if (responseStr == "valid" || responseStr == "expired")
                            error = true;
                        if (responseStr == "valid")
                        {
                            reason = string.Empty;
                            return true;
                        }

                        if (responseStr == "expired")
                        {
                            reason = "keyexpired";
                            return false;
                        }

                        // Any other reply becomes an exception, so it takes the same retry path as
                        // a network failure.
                        throw new Exception(string.Format("Backoffice returned {0}", responseStr));
                    }
                }
            }
            catch (Exception e)
            {
                tries++;
                // reason is always the fixed text "keyvalidatingerror"; the exception message goes
                // only to the log.
                reason = string.Format("keyvalidatingerror", e.Message);
                Logger.AppendLine(e.Message, "Error during registration check.", true);
                // The recursive call overwrites reason and error, and its result is returned
                // directly.
                if (tries < maxTries)
                    return IsRegisteredOnline(key, maxTries, tries, out reason, out error);
            }
            // Trace with maxTries 5 and tries 0: each failure adds one and recurses, until the
            // call entered with tries 4 fails and raises it to 5. That call returns true with
            // error false, so CheckIfRegistered falls back to the offline record.
            if (tries == maxTries)
            {
                return true;
            }

            // Reached only when a call starts with tries already at or above maxTries and then
            // fails.
            return false;
        }


        /// <summary>
        /// Creates a hash for validation.
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="mac">The MAC</param>
        /// <returns>System.Byte[].</returns>
        public static byte[] CreateHash(string key, string mac)
        {
            // The key is the password and the computer id the salt, both as UTF-16 bytes, so one
            // key yields a different hash for each machine id.
            var a = Encoding.Unicode.GetBytes(key);
            var b = Encoding.Unicode.GetBytes(mac);
            // define the DES cipher used
            var genDES = new System.Security.Cryptography.TripleDESCryptoServiceProvider();

            try
            {
                // PasswordDeriveBytes with its default settings turns password and salt into 24
                // bytes (192 / 8), a Triple DES key length.
                var pdb = new System.Security.Cryptography.PasswordDeriveBytes(a, b);

                // Assigning to genDES.Key sends the bytes through TripleDES key validation before
                // they are read back and returned.
                genDES.Key = pdb.GetBytes(192 / 8);

                return genDES.Key;
            }
            catch
            {
                // Any exception while deriving or assigning the key yields null, which EnableKey
                // turns into an "Invalid key." exception.
                return null;
            }
            finally
            {
                // Clear runs on every path, after the return value has been taken.
                genDES.Clear();
            }
        }

        /// <summary>
        /// Saves the registration key.
        /// </summary>
        /// <param name="validkey">The validkey.</param>
        public static void SaveRegisterKey(string validkey)
        {
            try
            {
                // Writes to the current label's registry key. The file copy is written inside the
                // same try, so a registry exception also skips the file and is only logged.
                var k = Registry.CurrentUser.CreateSubKey(string.Format(@"Software\{0}", LabelSetup.LabelNameNoSpace));

                if (k != null)
                {
                    k.SetValue("Key", validkey);
                    k.Close();
                }

                // Overwrites the "valid" file in AppData; RegisteredKey reads that file when the
                // registry value is missing.
                var sw = new StreamWriter(Path.Combine(Helper.Helper.AppData, "valid"));

                using (sw)
                {
                    sw.Write(validkey);
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Unable to save registry key: " + e, string.Empty, false);
            }
        }

        /// <summary>
        /// Saves the registration hash.
        /// </summary>
        /// <param name="hash">The hash.</param>
        public static void SaveRegisterHash(string hash)
        {
            try
            {
                var k = Registry.CurrentUser.CreateSubKey(string.Format(@"Software\{0}", LabelSetup.LabelNameNoSpace));

                if (k != null)
                {
                    k.SetValue("Hash", hash);
                    k.Close();
                }
                // Overwrites "reghash.tmp", the file RegisteredHash reads when the registry value
                // is missing.
                var sw = new StreamWriter(Path.Combine(Helper.Helper.AppData, "reghash.tmp"));
                using (sw)
                {
                    sw.Write(hash);
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Unable to save registry hash: " + e, string.Empty, false);
            }
        }

        /// <summary>
        /// Reads the registered key and hash.
        /// </summary>
        public static void Xtend()
        {
            // Reading both properties copies a key or hash found only under the old label name
            // into the current location. The values themselves are discarded.
            var key = RegisteredKey;
            var hash = RegisteredHash;
        }

        /// <summary>
        /// Gets the registered key.
        /// </summary>
        /// <value>The registered key.</value>
        public static object RegisteredKey
        {
            get
            {
                // Looks in three places in order: the current registry value, then the "valid"
                // file, then the registry key under LabelNameNoSpaceOld. The registry value is
                // returned as stored, while the file yields a string, hence the object type.
                var keyFromRegister =
                    Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpace),
                        "Key", null);
                if (keyFromRegister == null)
                {
                    if (File.Exists(Path.Combine(Helper.Helper.AppData, "valid")))
                        try
                        {
                            var reader = new StreamReader(Path.Combine(Helper.Helper.AppData, "valid"));
                            using (reader)
                            {
                                keyFromRegister = reader.ReadToEnd();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.AppendLine(e.Message, "Error reading key.", true);
                        }
                }

                // A read error on the file also leaves null here, so the old location is tried
                // next.
                if (keyFromRegister == null)
                {
                    keyFromRegister = ReadLocalKey();
                }

                return keyFromRegister;
            }
        }

        private static object ReadLocalKey()
        {
            var keyFromRegister =
                Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpaceOld),
                    "Key", null);
            // A key found under the old name is copied to the current registry key and file, so
            // later reads find it there first.
            if (keyFromRegister != null)
                SaveRegisterKey(keyFromRegister.ToString());

            return keyFromRegister;
        }

        /// <summary>
        /// Gets the registered hash.
        /// </summary>
        /// <value>The registered hash.</value>
        public static object RegisteredHash
        {
            get
            {
                // Follows the same lookup order as RegisteredKey, for the "Hash" value, with
                // "reghash.tmp" as the file fallback.
                var hashFromRegister =
                    Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpace),
                        "Hash", null);
                if (hashFromRegister == null)
                {
                    if (File.Exists(Path.Combine(Helper.Helper.AppData, "reghash.tmp")))
                        try
                        {
                            var reader = new StreamReader(Path.Combine(Helper.Helper.AppData, "reghash.tmp"));
                            using (reader)
                            {
                                hashFromRegister = reader.ReadToEnd();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.AppendLine(e.Message, "Error reading register.", true);
                        }
                }

                if (hashFromRegister == null)
                {
                    hashFromRegister = ReadLocalHash();
                }

                return hashFromRegister;
            }
        }

        private static object ReadLocalHash()
        {
            var hashFromRegister =
                Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}", LabelSetup.LabelNameNoSpaceOld),
                    "Hash", null);
            // A hash found under the old name is copied forward just as ReadLocalKey does for the
            // key.
            if (hashFromRegister != null) SaveRegisterHash(hashFromRegister.ToString());

            return hashFromRegister;
        }

        /// <summary>
        /// Enables the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="secondTry">doing second try</param>
        /// <returns>True or false.</returns>
        public static bool EnableKey(string key, bool secondTry)
        {
            var strMac = Helper.Helper.ComputerId;

            var generateHash = CreateHash(key, strMac);
            // This is thrown before the try below, so it reaches the caller and is not retried.
            if (generateHash == null)
                throw new Exception("Invalid key.");

            var strHash = ByteArrToString(generateHash);

            var request = WebRequest.Create(LabelSetup.BackofficeLink);
            var userAgent = string.Empty;
            var culture = Helper.Helper.MyCultureInfo();
            // Missing tracking values are sent as -1. Both readers run before the try, so a
            // non-numeric registry value throws from Convert.ToInt32 to the caller.
            var metamorfox = GetMetamorfox() ?? -1;
            var revo = GetRevo() ?? -1;
            // The values are placed into the form body without URL encoding.
            var data = string.Format("mac={0}&hash={1}&key={2}&FAlt_10={3}&metamorfox={4}&revo={5}&FAlt_3={6}&FAlt_4={7}&Lang={8}", strMac, strHash, key, LabelSetup.LabelId, metamorfox, revo, userAgent, Helper.Helper.ApplicationVersion, culture);
            var dataBytes = Encoding.UTF8.GetBytes(data);

            request.Method = WebRequestMethods.Http.Post;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = dataBytes.Length;

            try
            {
                var requestStream = request.GetRequestStream();
                requestStream.Write(dataBytes, 0, dataBytes.Length);

                using (var response = request.GetResponse())
                {
                    var responseStream = response.GetResponseStream();
                    var reader = new StreamReader(responseStream);
                    var responseStr = reader.ReadToEnd().Trim();
                    responseStream.Close();

                    // Only the exact trimmed text "valid" counts; any other reply returns false
                    // without a retry.
                    if (responseStr == "valid")
                        return true;
                }
            }
            catch
            {
                // A network or stream exception retries once with secondTry set. A failure on that
                // second call returns false, so at most two requests are sent.
                return (!secondTry && EnableKey(key, true)) ? true : false;
            }

            return false;
        }

        /// <summary>
        /// Metamorfox variable, for tracking purposes
        /// </summary>
        /// <returns></returns>
        private static int? GetMetamorfox()
        {
            // Read from HKCU\Software\<CompanyName>\<LabelName>. An absent value gives null, which
            // EnableKey sends as -1.
            var metamorfox = Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}", LabelSetup.CompanyName, LabelSetup.LabelName), "Metamorfox", null);
            return metamorfox == null ? (int?)null : Convert.ToInt32(metamorfox);
        }

        /// <summary>
        /// Revo variable, for tracking purposes
        /// </summary>
        /// <returns></returns>
        private static int? GetRevo()
        {
            var revo = Registry.GetValue(string.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}", LabelSetup.CompanyName, LabelSetup.LabelName), "Revo", null);
            return revo == null ? (int?)null : Convert.ToInt32(revo);
        }

        /// <summary>
        /// Expirations the date.
        /// </summary>
        /// <returns>System.DateTime.</returns>
        public static DateTime ExpirationDate()
        {
            // Without a stored key, no request is made.
            var keyFromRegister = RegisteredKey;
            if (keyFromRegister == null)
                return DateTime.MinValue;

            var request = WebRequest.Create(LabelSetup.BackofficeLink);
            var data = Encoding.UTF8.GetBytes(
                $"key={keyFromRegister}&FAlt_10={LabelSetup.LabelId}"
            );

            request.Method = WebRequestMethods.Http.Post;
            request.Timeout = 10000; //10 secs
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = data.Length;

            try
            {
                var requestStream = request.GetRequestStream();
                requestStream.Write(data, 0, data.Length);

                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        var reader = new StreamReader(stream);
                        var responseStr = reader.ReadToEnd().Trim();
                        var expiredDate = DateTime.MinValue;
                        // The reply is parsed as a date in the current culture. Unparsable text
                        // leaves DateTime.MinValue, the same value returned for no key or a failed
                        // request.
                        DateTime.TryParse(responseStr, out expiredDate);

                        return expiredDate;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine(e.Message, "Error during registration check.", true);
            }

            return DateTime.MinValue;
        }
        /// <summary>
        /// Xors the specified p.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <returns>string.</returns>
        public static string Xor(string p)
        {
            // Each character of p is XORed with the character at the same index of this constant,
            // so applying Xor twice returns the input. A p longer than the constant throws
            // IndexOutOfRangeException.
            const string l = "&dd2>Pa47W9v;`%1T)[?;)4i5@Xne>Y&1^zM@zhC";
            var sb = new StringBuilder();
            for (var i = 0; i < p.Length; i++)
            {
                sb.Append((char)(p[i] ^ l[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sha256s the encrypt.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="mac">The MAC.</param>
        /// <returns>string.</returns>
        public static string Sha256encrypt(string key, string mac)
        {
            // Hashes the UTF-8 bytes of the key immediately followed by the mac; the result is 64
            // uppercase hex characters.
            var hash = key + mac;
            var encoding = new System.Text.UTF8Encoding();
            var hasher = new System.Security.Cryptography.SHA256Managed();
            return ByteArrayToHexString(hasher.ComputeHash(encoding.GetBytes(hash)));
        }

        /// <summary>
        /// Bytes the array to hexadecimal string.
        /// </summary>
        /// <param name="inputArray">The input array.</param>
        /// <returns>string.</returns>
        public static string ByteArrayToHexString(byte[] inputArray)
        {
            var o = new StringBuilder(string.Empty);
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < inputArray.Length; i++)
            {
                // "X2" gives two uppercase digits per byte, e.g. {0x0A, 0xFF} becomes "0AFF".
                o.Append(inputArray[i].ToString("X2"));

            }
            return o.ToString();
        }

        /// <summary>
        /// Bytes the arr to string.
        /// </summary>
        /// <param name="hash">The hash.</param>
        /// <returns>string.</returns>
        public static string ByteArrToString(byte[] hash)
        {
            var stringBuilder = new StringBuilder();
            foreach (var b in hash)
            {
                // Appends each byte's decimal value with no separator or padding, e.g. {1, 23,
                // 255} becomes "123255". This is the form stored as the registration hash.
                stringBuilder.Append(b);
            }
            return stringBuilder.ToString();
        }


        /// <summary>
        /// Registers the copy.
        /// </summary>
        /// <param name="validkey">The validkey.</param>
        /// <returns>True or false.</returns>
        public static bool RegisterCopy(string validkey)
        {
            var strMac = Helper.Helper.ComputerId;

            // Key, hash and offline flag are all stored before the server is asked, so they remain
            // even when EnableKey returns false. A null hash from CreateHash makes ByteArrToString
            // throw after the key has already been saved.
            var generateHash = CreateHash(validkey, strMac);
            SaveRegisterKey(validkey);
            SaveRegisterHash(ByteArrToString(generateHash));
            Helper.Helper.SaveRegistrationOffline(true);
            return EnableKey(validkey, false);
        }
    }
}
