/*
 * Keeps scan history on disk. History holds running totals and the path of the latest scan record,
 * saved with BinaryFormatter as metadata/hist.metadata under a destination folder; each
 * HistoryFile is one scan's record in its own file directly in that folder. Load adds the stored
 * totals, Add folds a new record into the totals and remembers it, and Save writes that record and
 * then the totals. LoadFiles reads every record file; LoadFilesAsync does the same on another
 * thread and reports through the handler from SetOnLoadEvent. FileStatusData and PreScanFileData
 * carry per-file scan results and can also be written with BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using SavapiNET;

namespace AvSrvEngine
{
    #region History class
    /// <summary>
    /// Save serializes the whole object with BinaryFormatter, so private fields such as the folder
    /// paths and _last go into hist.metadata too.
    /// </summary>
    [Serializable]
    public class History
    {
        public int TotalThreatsFound ;
        public int TotalFilesScanned;
        public int TotalFilesCleaned ;
        public string LastFilePath;

        private string _destinationFolder;
        private string _metadataFolder;
        private string _metadataPath;
        private HistoryFile _last;

        public bool IsLoaded { get; private set; }

        public History()
        {}

        public History(string destinationFolder)
        {
            Load(destinationFolder);
        }

        /// <summary>
        /// Must run before Save, because it sets _metadataPath. Stored totals are added to the
        /// current ones rather than replacing them, so each call adds them again.
        /// </summary>
        public void Load(string destinationFolder)
        {
            _destinationFolder = destinationFolder;

            // metadata
            _metadataFolder = Path.Combine(destinationFolder, "metadata");
            _metadataPath = Path.Combine(_metadataFolder, "hist.metadata");
            if (!Directory.Exists(_metadataFolder))
                Directory.CreateDirectory(_metadataFolder);

            //first run?
            if (File.Exists(_metadataPath))
            {
                var binaryFormatter = new BinaryFormatter();
                try
                {
                    using (var fs = new FileStream(_metadataPath, FileMode.Open, FileAccess.Read))
                    {
                        // Only LastFilePath and the three totals are taken from the stored object;
                        // its folder paths and cached record are not.
                        var history = (History)binaryFormatter.Deserialize(fs);
                        LastFilePath = history.LastFilePath;
                        TotalFilesScanned += history.TotalFilesScanned;
                        TotalThreatsFound += history.TotalThreatsFound;
                        TotalFilesCleaned += history.TotalFilesCleaned;
                    }
                }
                catch (SerializationException)
                {
                    // it's corrupted, delete it
                    // hist.metadata and other garbbages
                    try { File.Delete(_metadataPath); }
                    catch { }

                    // When hist.metadata is corrupt, every file directly in the destination folder
                    // is also deleted, which means all scan records. GetFiles is not recursive, so
                    // the metadata subfolder is kept. Delete failures are ignored, and exceptions
                    // other than SerializationException propagate.
                    foreach (string file in Directory.GetFiles(_destinationFolder))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {}
                    }
                }
            }
        }

        /// <summary>
        /// Get the last saved History File (HistoryFile object) for UI
        /// </summary>
        /// <returns></returns>
        public HistoryFile LastEntry()
        {
            // Loaded on first use and cached; stays null while LastFilePath is empty or its file
            // is missing, and then reloads on each call.
            if (_last == null)
                _last = HistoryFile.Load(LastFilePath);

            return _last;
        }

        /// <summary>
        /// IsLoaded stays false if the folder cannot be listed, and in that case an empty list is
        /// returned. Record files that fail to load are skipped.
        /// </summary>
        public List<HistoryFile> LoadFiles()
        {
            IsLoaded = false;
            var files = new List<HistoryFile>(0);

            string[] historyFiles = null;
            try
            {
                historyFiles = Directory.GetFiles(_destinationFolder);
                files.Capacity = historyFiles.Length;
            }
            catch
            {
                return files;
            }


            foreach (string file in historyFiles)
            {
                try
                {                    
                    files.Add(HistoryFile.Load(file));
                }
                catch
                {
                }
            }

            IsLoaded = true;
            return files;
        }


        public delegate void HistoryLoadedDelegate(List<HistoryFile> files);
        // The handler belongs to this run, not to the saved metadata.
        [field: NonSerialized]
        private event HistoryLoadedDelegate LoadCompleted;
        /// <summary>
        /// Replaces any earlier handler instead of adding to it.
        /// </summary>
        public void SetOnLoadEvent(HistoryLoadedDelegate loadCompleted)
        {
            LoadCompleted = loadCompleted;
        }
        /// <summary>
        /// Runs LoadFiles on a thread-pool thread through asynchronous delegate invocation;
        /// OnHistoryLoaded and the handler run on that thread.
        /// </summary>
        public void LoadFilesAsync()
        {
            Func<List<HistoryFile>> worker = LoadFiles;
            worker.BeginInvoke(OnHistoryLoaded, null);
        }
        private void OnHistoryLoaded(IAsyncResult result)
        {
            // EndInvoke gets the list that LoadFiles returned.
            List<HistoryFile> files =
                ((Func<List<HistoryFile>>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);

            if (LoadCompleted != null)
                LoadCompleted(files);
        }

        /// <summary>
        /// Totals use file.FoundCount as it is now. HistoryFile.Save later sets FoundCount to
        /// IssueFiles.Count, so the two can differ if FoundCount was not already set. A null file
        /// throws.
        /// </summary>
        public void Add(HistoryFile file)
        {
            _last = file;
            LastFilePath = file.FilePath;
            TotalFilesScanned += file.TotalScanned;
            TotalThreatsFound += file.FoundCount;
            TotalFilesCleaned += file.CleanedCount;
        }

        /// <summary>
        /// Writes the last record first, then truncates and rewrites hist.metadata.
        /// </summary>
        public void Save()
        {
            if (_last != null)
                _last.Save();
            
            var binaryFormatter = new BinaryFormatter();
            using(var fs = File.Open(_metadataPath, FileMode.Create, FileAccess.Write, FileShare.None))
                binaryFormatter.Serialize(fs, this);
        }
    }
    #endregion History class

    #region HistoryFile class
    [Serializable]
    public class HistoryFile
    {
        public DateTime TimeStarted;
        public TimeSpan Duration;
        public RunTypes RunType;
        public ScanTypes ScanType;
        public int TotalScanned;
        public int FoundCount;
        public int CleanedCount;
        public string DefinitionsVersion;
        public string FilePath;
        public List<FileStatusData> IssueFiles;

        /// <summary>
        /// Each new record gets the current time and a file name made of a new GUID in braces
        /// format under SavapiHelper.HistoryFolder.
        /// </summary>
        public HistoryFile()
        {
            TimeStarted = DateTime.Now;
            FilePath = Path.Combine(SavapiHelper.HistoryFolder, Guid.NewGuid().ToString("B"));
            IssueFiles = new List<FileStatusData>();
        }

        public void Save()
        {
            Save(FilePath);
        }

        /// <summary>
        /// An empty or null path writes nothing. FoundCount is reset to the number of issue files
        /// before writing.
        /// </summary>
        public void Save(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            FoundCount = IssueFiles.Count;

            var binaryFormatter = new BinaryFormatter();
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                binaryFormatter.Serialize(fs, this);
        }

        /// <summary>
        /// Returns null for a missing file; a corrupt file throws. FoundCount is recomputed from
        /// IssueFiles after reading.
        /// </summary>
        public static HistoryFile Load(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null;

            var binaryFormatter = new BinaryFormatter();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var historyFile = (HistoryFile)binaryFormatter.Deserialize(fs);
                historyFile.FoundCount = historyFile.IssueFiles.Count;
                return historyFile;
            }
        }

        /// <summary>
        /// Delete failures are ignored.
        /// </summary>
        public static void Delete(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }catch{}
        }

        public void Delete()
        {
            try
            {
                File.Delete(FilePath);
            }
            catch { }
        }
    }
    #endregion HistoryFile class

    #region FileStatusData class
    /// <summary>
    /// Result of Scan/Clean operation for a file
    /// </summary>
    [Serializable]
    [DataContract]
    public class FileStatusData
    {
        [DataMember]
        public ScanStatus ScanAnswer;

        [DataMember]
        public FileDetails FileDetails;

        [DataMember]
        public MalwareInfo MalwareInfo;

        [DataMember]
        public bool Checked;

        [DataMember]
        public SavapiHelper.CleanAction Action;

        [DataMember]
        public SavapiHelper.CleanAction CleanResult;

        [DataMember]
        public int ScannedSoFar;

        [DataMember]
        public string ArchiveName;

        [DataMember]
        public QuarantineItem QuarantineItem;

        /// <summary>
        /// True only if the file opens with the given mode, access and share and has a length above
        /// zero, so an empty file counts as not accessible. Any exception gives false.
        /// </summary>
        public static bool IsFileAccessible(string fullPath, FileMode mode, FileAccess access, FileShare share)
        {
            try
            {
                Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);
                using (var stream = File.Open(fullPath, mode, access, share))
                {
                    return stream.Length > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the target and returns false on any failure.
        /// </summary>
        public bool Serialize(string path)
        {
            var binaryFormatter = new BinaryFormatter();
            try
            {
                using (var fs = new FileStream(path, FileMode.Create))
                    binaryFormatter.Serialize(fs, this);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static FileStatusData Deserialize(string path)
        {
            // Waits up to 11 times, 111 ms each (about 1.2 s), for the file to open exclusively
            // with nonzero length, logging each wait. Deserialization is then tried anyway, and
            // null is returned on failure.
            var tries = 11;
            while (!IsFileAccessible(path, FileMode.Open, FileAccess.Read, FileShare.None) && tries > 0)
            {
                AvServiceEng.Log.Write("Deserialize: IsFileAccessible" + path, false);
                System.Threading.Thread.Sleep(111);
                tries--;
            }

            var binaryFormatter = new BinaryFormatter();
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    return (FileStatusData)binaryFormatter.Deserialize(fs);
            }
            catch (Exception e)
            {
                AvServiceEng.Log.Write("Deserialize: " + path, false);
                AvServiceEng.Log.Write("Deserialize: " + e.StackTrace, false);
                return null;
            }
        }
    }
    #endregion FileStatusData class

    #region PreScanFileData class
    [Serializable]
    [DataContract]
    public class PreScanFileData
    {
        [DataMember]
        public FileDetails FileDetails;

        [DataMember]
        public int ScannedSoFar;
    }
    #endregion PreScanFileData class
}
