/*
 * Declares the WCF duplex contract through which clients drive the scanning service, and the
 * service talks back to them through the IServiceCallback contract. Clients send requests such as
 * scans, cleaning, quarantine actions, option changes and update control. Most operations are
 * one-way: the client's call returns once the message is sent, and no result or fault comes back.
 * The others are request-reply and block the caller until the service completes them.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using AvSrvEngine.Util;
using SavapiNET;

namespace AvSrvEngine
{
    /// <summary>
    /// Members take the implicit values 0 to 3 in declaration order, so inserting or reordering
    /// members changes the numbers exchanged between the two sides.
    /// </summary>
    public enum AlwaysAllowedType
    {
        File,
        Folder,
        Path,
        Website
    }

    [ServiceContract(CallbackContract = typeof(IServiceCallback))]
    public interface IAvServiceEng
    {
        [OperationContract(IsOneWay = true)]
        void Init(string greeting);

        /// <summary>
        /// Returns the service's answer, so the caller blocks until it arrives.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool Subscribe(Guid guid, string greeting);

        [OperationContract(IsOneWay = true)]
        void UnSubscribe();

        /// <summary>
        /// This operation is request-reply even though it returns void, so the client waits for the
        /// scan call to finish. ScanFolder, by contrast, returns as soon as its message is sent.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void ScanFile(string file, RunTypes runType);

        [OperationContract(IsOneWay = true)]
        void Clean(string path);

        [OperationContract(IsOneWay = true)]
        void CleanFile(FileStatusData data);

        [OperationContract(IsOneWay = true)]
        void ScanFolder(List<string> folders, ScanTypes typeOfScan, RunTypes runType);

        [OperationContract(IsOneWay = true)]
        void AbortScan();

        [OperationContract(IsOneWay = true)]
        void SetApEnabled(bool enable);

        [OperationContract(IsOneWay = true)]
        void SetOptions(string path);

        [OperationContract(IsOneWay = false)]
        void GetOptions();

        [OperationContract(IsOneWay = true)]
        void RestoreFromQuarantine(string path);

        [OperationContract(IsOneWay = true)]
        void DeleteFromQuarantine(string path);

        [OperationContract(IsOneWay = true)]
        void DeleteFromHistory(string path);

        [OperationContract(IsOneWay = true)]
        void UpdateAlwaysAllowed(string path);

        [OperationContract(IsOneWay = false)]
        void GetState();

        [OperationContract(IsOneWay = false)]
        void GetSettingsLoaded();

        [OperationContract(IsOneWay = false)]
        void UpdateDatabase();

        [OperationContract(IsOneWay = true)]
        void ReloadEngine();

        [OperationContract(IsOneWay = true)]
        void NotifyExpired();

        [OperationContract(IsOneWay = true)]
        void NotifyWscExpiration();

        [OperationContract(IsOneWay = true)]
        void ShutDown();

        [OperationContract(IsOneWay = true)]
        void CancelUpdate();

        [OperationContract(IsOneWay = false)]
        bool IsUpdateProgressActive();

        [OperationContract(IsOneWay = true)]
        void SetDownloadFolderPath(List<string> downloadsFolders);

        [OperationContract(IsOneWay = true)]
        void SetStateToService(SavapiHelper.SavapiState state);

        [OperationContract(IsOneWay = true)]
        void KeepAliveClient(string message);

        [OperationContract(IsOneWay = true)]
        void UpdateDefinitionsLastResult(bool available);
    }
}
