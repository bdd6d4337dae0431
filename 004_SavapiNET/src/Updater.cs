using System;
using System.IO;
using System.Net;
using System.Text;
using Setup;

namespace SavapiNET
{
    /// <summary>
    /// Updates the engine's definitions file from the update address of the brand settings
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Name of the definitions file, in the engine folder and on the update server
        /// </summary>
        public const string DefinitionsFile = "definitions.vdf";

        /// <summary>
        /// Raised by <see cref="CheckUpdateAvailable"/> with whether newer definitions are served
        /// </summary>
        public static event Action<bool> UpdateResultNotifyServiceEvent;
        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;
        public event Action<SavapiUpdateProgress> OnUpdateProgress;

        private WebClient client;

        public bool UpdateRunning { get; private set; }

        private static Uri ServedDefinitions { get { return new Uri(LabelSetup.DatebaseUpdateCheck + "/" + DefinitionsFile); } }

        private static string LocalDefinitions { get { return Path.Combine(Savapi.SavapiSdkBinPath, DefinitionsFile); } }

        /// <summary>
        /// Starts the download; UpdateFinished tells how it ended
        /// </summary>
        public void UpdateEngine()
        {
            UpdateRunning = true;
            client = new WebClient();
            client.DownloadProgressChanged += (s, e) =>
                OnUpdateProgress?.Invoke(new SavapiUpdateProgress { Filename = DefinitionsFile, PercentDone = e.ProgressPercentage });
            client.DownloadDataCompleted += (s, e) =>
            {
                UpdateResult result = e.Cancelled || e.Error != null ? UpdateResult.Failed : Install(e.Result);
                UpdateRunning = false;
                UpdateFinished.SafeInvoke(this, new UpdateFinishedEventArgs(result));
            };
            client.DownloadDataAsync(ServedDefinitions);
        }

        public void CancelUpdate()
        {
            client?.CancelAsync();
        }

        /// <summary>
        /// Asks the server for its definitions and raises <see cref="UpdateResultNotifyServiceEvent"/>
        /// </summary>
        public void CheckUpdateAvailable()
        {
            WebClient check = new WebClient();
            check.DownloadDataCompleted += (s, e) =>
            {
                try
                {
                    if (!e.Cancelled && e.Error == null)
                        UpdateResultNotifyServiceEvent?.Invoke(IsNewer(e.Result));
                }
                catch (Exception ex)
                {
                    LoggingHelper.TraceMessage("Updater check: " + ex.Message);
                }
            };
            check.DownloadDataAsync(ServedDefinitions);
        }

        private static UpdateResult Install(byte[] served)
        {
            try
            {
                if (!IsNewer(served))
                    return UpdateResult.NotNeeded;
                File.WriteAllBytes(LocalDefinitions, served);
                return UpdateResult.UpdateSuccess;
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("Updater: " + ex.Message);
                return UpdateResult.Failed;
            }
        }

        private static bool IsNewer(byte[] served)
        {
            Version servedVersion = DefinitionsVersion(Encoding.UTF8.GetString(served));
            Version localVersion = File.Exists(LocalDefinitions) ? DefinitionsVersion(File.ReadAllText(LocalDefinitions)) : null;
            return servedVersion != null && (localVersion == null || servedVersion > localVersion);
        }

        /// <summary>
        /// The version line of a definitions file ("version 8.20.30.1"), null when it has none
        /// </summary>
        private static Version DefinitionsVersion(string definitions)
        {
            foreach (string line in definitions.Split('\n'))
            {
                Version version;
                if (line.StartsWith("version ") && Version.TryParse(line.Substring(8).Trim(), out version))
                    return version;
            }
            return null;
        }
    }
}
