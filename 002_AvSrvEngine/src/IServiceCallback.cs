/*
 * Declares a WCF contract whose operations carry scan results, progress, engine state, quarantine,
 * blocked-site and settings notifications, and which names itself as its callback contract.
 * Operations marked IsOneWay = true return without waiting for the receiver to handle them, while
 * the others block the caller until the receiver returns.
 */
using System.ServiceModel;
using AvEngineCom;
using SavapiType;

namespace AvSrvEngine
{
    [ServiceContract(SessionMode = SessionMode.Allowed, CallbackContract = typeof(IServiceCallback))]
    public interface IServiceCallback
    {
        /// <summary>
        /// Two-way, so the sender waits for the receiver to finish each pre-scan notification
        /// before continuing.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void OnAvPreScan(PreScanFileData fileStatus);

        [OperationContract(IsOneWay = false)]
        void OnAvReportFileStatusData(FileStatusData fileStatus);

        [OperationContract(IsOneWay = true)]
        void OnAvApReportFileStatusData(FileStatusData fileStatus); //IsOneWay=true is used for Active or Sequential Scanning 
        //so that it doesn't slow down the scanning process on the client

        [OperationContract(IsOneWay = true)]
        void OnAvStateChanged(SavapiHelper.SavapiState state);

        /// <summary>
        /// Two-way, so each progress report holds the sender until the receiver returns.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void OnAvReportProgress(string file, int percentCompleted);

        [OperationContract(IsOneWay = true)]
        void OnAvCleanCompleted(string file);

        [OperationContract(IsOneWay = true)]
        void OnAvCleanFileCompleted(FileStatusData data);

        [OperationContract(IsOneWay = true)]
        void OnHistoryCompleted();

        /// <summary>
        /// Two-way, unlike most state notifications here, so the sender learns when the reset has
        /// been handled.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void OnWatchdogReset();

        [OperationContract(IsOneWay = true)]
        void OnQuarantineUpdated(bool metadataExists);

        [OperationContract(IsOneWay = false)]
        void OnQuarantineRestoreProgress(string fileName, int percentUpdated);

        [OperationContract(IsOneWay = true)]
        void OnEngineReloaded();

        [OperationContract(IsOneWay = true)]
        void OnBlockedSite(string websiteDomain, string websiteIpAdress);

        [OperationContract(IsOneWay = true)]
        void OnOptionsLoaded(string result);

        [OperationContract(IsOneWay = true)]
        void Reply(string response);

        [OperationContract(IsOneWay = true)]
        void KeepAliveService(string message);

        [OperationContract(IsOneWay = true)]
        void AvStatesPropertyChanged(string propertyName, string propValue);

        /// <summary>
        /// No IsOneWay is given, so WCF's default of false makes this a two-way call.
        /// </summary>
        [OperationContract]
        void ReturnSettingsLoaded(bool settingsLoaded);
    }
}
