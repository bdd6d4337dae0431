/*
 * Builds the query string for pages opened in the browser, such as purchase, support or uninstall
 * pages, and keeps the back-office configuration those links report. GetRemoteConfig posts label
 * id, computer id and stored key, and keeps the JSON reply in _remoteConfig and in an
 * AES-encrypted file. When the server gives nothing it uses that file instead, then copies the
 * fields into the static Written class. ReportString refreshes this configuration synchronously on
 * every call, then appends Written values, machine details and a fixed per-type referrer code to
 * the link. GetReviverConfig runs the same refresh on a background thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Web;
using Helper;
using Licensing;
using Setup;
using Newtonsoft.Json;
using Util.CryptoTools;

namespace Bo
{
    /// <summary>
    /// Class Reviver.
    /// </summary>
    public static class Reviver
    {
        /// <summary>
        /// Location of the encrypted configuration cache, written by SaveConfigToFile and read by
        /// GetStoredConfig.
        /// </summary>
        private static readonly string JsonConfigPath = Path.Combine(Installation.AppData, "iomgkxs");

        /// <summary>
        /// Reportstrings the specified reviver type.
        /// </summary>
        /// <param name="reviverType">Type of the reviver.</param>
        /// <param name="linkRaw">The link raw.</param>
        /// <returns>string.</returns>
        public static string ReportString(ReviverType reviverType, string linkRaw)
        {
            // An empty link means no report and no network call.
            if (string.IsNullOrEmpty(linkRaw)) return string.Empty;

            // Must run before the Written values below are read, because it fills them; it blocks
            // on up to two requests.
            GetRemoteConfig();

            var link = GetLink(linkRaw);
            var referrer = GetReferrerString(reviverType);
            var ipAddress = Written.IpAddress;
            var mac = GetMacFromRegistry;
            // Only the OS name is URL-encoded; the other values are inserted as they are.
            var osName = HttpUtility.UrlEncode(new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName.TrimEnd());
            var osVersion = new Microsoft.VisualBasic.Devices.ComputerInfo().OSVersion;
            var cult = Helper.Helper.MyCultureInfo();
            var ver = Helper.Helper.ApplicationVersionStr;
            var infectionsFound = GetInfectionsFound();
            var activationdate = Written.ActivationDate;
            var expirationdate = Written.ExpirationDate;


           // GetLink leaves the link ending in "=", so the link's last parameter has an empty
           // value when these parameters follow it.
           return $"{link}&bsendpoint={referrer}&&HTTPX_REMOTE_ADDR={ipAddress}&HTTPX_HomeMacAddress={mac}&hco={osName}&hvs={osVersion}&FAlt_5={cult}&FAlt_6={ver}&FAlt_8={infectionsFound}&FAlt_9={activationdate}&ExpireDate={expirationdate}";
        }

        /// <summary>
        /// Opens the reviver URL.
        /// </summary>
        /// <param name="reviverType">Type of the reviver.</param>
        /// <param name="linkRaw">The link raw.</param>
        public static void OpenReviverUrl(ReviverType reviverType, string linkRaw)
        {
            var report = ReportString(reviverType, linkRaw);
            if (!string.IsNullOrEmpty(report))
                Helper.Helper.GotoWeb(report);
        }

        /// <summary>
        /// Gets the link.
        /// </summary>
        /// <param name="linkRaw">The link raw.</param>
        /// <returns>string.</returns>
        public static string GetLink(string linkRaw)
        {
            if (!string.IsNullOrEmpty(linkRaw))
            {
                // When the link ends with the text from ReadVarsFromFile, an empty tgt parameter
                // is added. Otherwise the link is made to end in "=": "page?id" becomes
                // "page?id=", and "page?id=" stays as is.
                var pre = Helper.Helper.ReadVarsFromFile();
                if (!string.IsNullOrEmpty(pre))
                {
                    if (linkRaw.EndsWith(pre))
                        return linkRaw + "&tgt=";
                }

                if (linkRaw.EndsWith("="))
                    return linkRaw;
                return linkRaw + "=";
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the number of threats found.
        /// </summary>
        /// <returns>System.String.</returns>
        private static string GetInfectionsFound()
        {
            try
            {
                // Any failure while reading the history gives an empty count rather than an
                // exception.
                var hist = new AvSrvEngine.History(Helper.Global.Settings.HistoryDirectory);
                return hist.TotalThreatsFound.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Gets the computer id.
        /// </summary>
        /// <value>
        /// The computer id.
        /// </value>
        public static string GetMacFromRegistry
        {
            get
            {
                // Returned only when Helper.ComputerId throws; the exception is logged.
                var outMacAddr = string.Empty;
                try
                {
                    return Helper.Helper.ComputerId;
                }
                catch (Exception e)
                {
                    Logger.AppendLine("Mac from registry:" + e.Message + e.StackTrace, string.Empty, false);
                }

                return outMacAddr;
            }
        }

        /// <summary>
        /// Gets the registration key.
        /// </summary>
        /// <value>
        /// The registration key.
        /// </value>
        public static string GetKeyFromRegister
        {
            get
            {
                try
                {
                    var objReg = Registration.RegisteredKey;
                    if (objReg == null) return string.Empty;

                    // A stored value that is not a string makes the cast throw, which yields an
                    // empty key just like a missing one.
                    return (string)objReg;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the remote configuration.
        /// </summary>
        public static void GetRemoteConfig()
        {
            // A fresh reply replaces the cached file; without one the file copy is used, so the
            // last good configuration is still reported when the server is unreachable.
            SetConfig(GetRemoteConfigFull());


            if (GetConfig() != null)
            {
                SaveConfigToFile();
            }
            else
            {
                SetConfig(GetStoredConfig());
            }


            // With no configuration at all, every Written field is blanked so stale values are not
            // reported.
            if (GetConfig() == null)
            {
                Written.IpAddress = string.Empty;
                Written.Key = string.Empty;
                Written.ActivationDate = string.Empty;
                Written.ExpirationDate = string.Empty;
                Written.Canceled = string.Empty;
                Written.SoftReset = string.Empty;
                Written.CountryCode = string.Empty;
                Written.Batch = string.Empty;
                Written.Mark = string.Empty;
                Written.Duration = string.Empty;
            }
            else
            {
                Written.IpAddress = GetConfig().IpAddress;
                Written.Key = GetConfig().Key;
                Written.Canceled = GetConfig().Canceled;
                Written.SoftReset = GetConfig().SoftReset;
                Written.CountryCode = GetConfig().CountryCode;
                Written.Batch = GetConfig().Batch;
                Written.Mark = GetConfig().Mark;
                Written.Duration = GetConfig().Duration;
                // Null or the text "1970" counts as no date and becomes empty.
                Written.ActivationDate = ((GetConfig().ActivationDate == null || GetConfig().ActivationDate == "1970") ? string.Empty : GetConfig().ActivationDate);
                Written.ExpirationDate = ((GetConfig().ExpirationDate == null || GetConfig().ExpirationDate == "1970") ? string.Empty : GetConfig().ExpirationDate);
            }
        }

        private static void SaveConfigToFile()
        {
            try
            {
                var vars = JsonConvert.SerializeObject(GetConfig());
                using (var f = new StreamWriter(JsonConfigPath, false))
                {
                    // The JSON is AES-encrypted by Crypto before writing, and append false
                    // replaces the previous file.
                    f.Write(Crypto.EncryptStringAes(vars));
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Reviver SaveVars to file:" + e.Message + e.StackTrace, string.Empty, false);
            }
        }

        /// <summary>
        /// Gets the stored configuration.
        /// </summary>
        /// <returns>OnlineArrangement.</returns>
        private static OnlineArrangement GetStoredConfig()
        {
            // Returns null when the file is missing or unreadable; GetRemoteConfig then blanks
            // Written.
            if (!File.Exists(JsonConfigPath)) return null;
            try
            {
                using (var f = new StreamReader(JsonConfigPath))
                {
                    return JsonConvert.DeserializeObject<OnlineArrangement>(Crypto.DecryptStringAes(f.ReadToEnd()));
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Reviver get stored config from file:" + e.Message + e.StackTrace, string.Empty, false);
                return null;
            }
        }

        /// <summary>
        /// Keeps the remote settings.
        /// </summary>
        private static OnlineArrangement _remoteConfig;

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <returns>OnlineArrangement.</returns>
        private static OnlineArrangement GetConfig()
        {
            return _remoteConfig;
        }

        /// <summary>
        /// Sets the configuration.
        /// </summary>
        /// <param name="config">The configuration.</param>
        private static void SetConfig(OnlineArrangement config)
        {
            _remoteConfig = config;
        }

        /// <summary>
        /// Retrieves the remote config.
        /// </summary>
        /// <returns>OnlineArrangement.</returns>
        private static OnlineArrangement GetRemoteConfigFull()
        {
            OnlineArrangement json;
            try
            {
                // A null result (failed request) triggers exactly one more call.
                var responseResult = ConfigurationRemote();
                if (responseResult == null)
                {
                    responseResult = ConfigurationRemote();
                    if (responseResult == null) return null;
                }
                // A reply of JSON null leaves json null, so setting JsonSuccess throws and is
                // caught as a failure. Invalid JSON likewise returns null.
                json = JsonConvert.DeserializeObject<OnlineArrangement>(responseResult);
                json.JsonSuccess = true;
            }
            catch (Exception e)
            {
                Logger.AppendLine("Reviver get remote config: " + e.Message + e.StackTrace, string.Empty, false);
                return null;
            }
            if (!json.JsonSuccess) return null;
            return json;
        }

        /// <summary>
        /// Configurations the remote.
        /// </summary>
        /// <returns>System.String.</returns>
        private static string ConfigurationRemote()
        {
            var request = WebRequest.Create(LabelSetup.BackofficeLink);
            // Sends whatever key is stored, empty when none, so configuration is fetched for
            // unregistered copies too.
            var checkKey = GetKeyFromRegister;
            var computerID = Helper.Helper.ComputerId;
            var data = $"FAlt_10={LabelSetup.LabelId}&HTTPX_HomeMacAddress={computerID}&key={checkKey}";
            var payLoad = System.Text.Encoding.UTF8.GetBytes(data);
            request.Method = WebRequestMethods.Http.Post;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = payLoad.Length;
            try
            {
                var requestStream = request.GetRequestStream();
                requestStream.Write(payLoad, 0, payLoad.Length);
                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        var reader = new StreamReader(stream);
                        // The raw body is returned unparsed; any request exception is logged and
                        // yields null.
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AppendLine("Reviver get remote config:" + e.Message + e.StackTrace, string.Empty, false);
                return null;
            }
        }



        /// <summary>
        /// Gets the referrer string.
        /// </summary>
        /// <param name="reviverType">Type of the reviver.</param>
        /// <returns>string.</returns>
        private static string GetReferrerString(ReviverType reviverType)
        {
            // Each named ReviverType has its own fixed code. The default case, reached only for
            // values outside the enum's names, uses the Purchase code.
            switch (reviverType)
            {
                case ReviverType.PostInstall:
                    {
                        return "CrAPI01337";
                    }

                case ReviverType.PostUninstall:
                    {
                        return "GbAPI74764";
                    }

                case ReviverType.Purchase:
                    {
                        return "IoAPI12345";
                    }

                case ReviverType.Support:
                    {
                        return "SupAPI12345";
                    }

                case ReviverType.About:
                    {
                        return "AbtAPI12345";
                    }

                case ReviverType.Home:
                    {
                        return "HomeAPI12345";
                    }

                case ReviverType.Renew:
                    {
                        return "RenAPI12345";
                    }
                case ReviverType.Banner:
                    {
                        return "banAPI12345";
                    }
                case ReviverType.ProductPage:
                    {
                        return "tppAPI12345";
                    }
                case ReviverType.Eula:
                    {
                        return "eulAPI12345";
                    }
                case ReviverType.PrivacyPolicy:
                    {
                        return "spvAPI12345";
                    }
                case ReviverType.UninstallInstructions:
                    {
                        return "uniAPI12345";
                    }
                default:
                    {
                        return "IoAPI12345"; //Buy

                    }
            }
        }

        /// <summary>
        /// Gets the reviver configuration.
        /// </summary>
        public static void GetReviverConfig()
        {
            try
            {
                // A background thread does not keep the process alive. From it, GetRemoteConfig
                // writes _remoteConfig and Written, the same fields ReportString's call writes.
                // The catch here only sees exceptions from creating or starting the thread.
                var t = new Thread(GetRemoteConfig) { IsBackground = true };
                t.Start();
            }
            catch (Exception e)
            {
                Logger.AppendLine("Error during Get reviver config:" + e.Message + e.StackTrace, string.Empty, false);
            }
        }
    }
}
