/*
 * Moves detected files into a quarantine folder and restores them. Each quarantined file has a
 * GUID name and holds a 4-byte length, a serialized QuarantineItem header, then the original bytes
 * each XORed with 0x33. The item list is also cached as length-prefixed records in
 * metadata/items.bin. Load rebuilds the list from every file's header and rewrites the cache;
 * TryLoadFromMetadata reads the cache instead; LoadAsync runs Load on another thread and reports
 * through the handler from SetOnLoadEvent. Add, Restore and Delete change the files and the
 * in-memory list but do not rewrite items.bin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace AvSrvEngine
{
    public class Quarantine : IEnumerable<QuarantineItem>
    {
        /// <summary>
        /// Set by SetOnLoadEvent, which replaces any earlier handler.
        /// </summary>
        private event Action LoadCompleted;

        private string _destinationFolder;
        private string _metadataFolder;

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// TryLoadFromMetadata replaces this list as a whole; Load appends to it.
        /// </summary>
        private List <QuarantineItem> _items = new List<QuarantineItem>();

        public Quarantine(string destinationFolder)
        {
            Load(destinationFolder);
        }

        public Quarantine()
        {
        }

        public void SetOnLoadEvent(Action loadCompleted)
        {
            LoadCompleted = loadCompleted;
        }

        /// <summary>
        /// Appends to _items without clearing it, so a second call adds duplicates. Files whose
        /// header cannot be read are skipped. Only top-level files are listed, which leaves out the
        /// metadata folder, and a missing folder makes GetFiles throw.
        /// </summary>
        public void Load(string destinationFolder)
        {
            _destinationFolder = destinationFolder;
            _metadataFolder = Path.Combine(_destinationFolder, "metadata");//quarantine\\metadata

            var files = Directory.GetFiles(destinationFolder);
            foreach (var file in files)
            {
                var item = (QuarantineItem)GetHeader(file);
                if (item != null)
                {
                    item.Age = item.GetAge();
                    _items.Add(item);                    
                }
            }
            // Rewrites items.bin from the rebuilt list; the result is ignored.
            SerializeItems();
            IsLoaded = true;
        }

        #region Metadata

        private const string MetadataFileName = "items.bin";
        /// <summary>
        /// Sets the folder fields even when it returns false, so a later SerializeItems writes to
        /// the same place. Returns false when items.bin is missing or cannot be read.
        /// </summary>
        public bool TryLoadFromMetadata(string destinationFolder)
        {
            try
            {
                _destinationFolder = destinationFolder;
                _metadataFolder = Path.Combine(_destinationFolder, "metadata");//quarantine\\metadata
                var metadataPath = Path.Combine(_metadataFolder, MetadataFileName);
                if (!File.Exists(metadataPath))
                    return false;

                var list = new List<QuarantineItem>();

                using (var fs = File.Open(metadataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    // Reads records until the first exception, normally ReadInt32 reaching end of
                    // file. QuarantineItem.Deserialize returns null instead of throwing, so an
                    // unreadable record adds a null entry.
                    while (true)
                    {
                        try
                        {
                            var length = br.ReadInt32();
                            var data = br.ReadBytes(length);
                            list.Add(QuarantineItem.Deserialize(data));
                        }
                        catch
                        {
                            break;
                        }
                    }
                }

                _items = list;
                IsLoaded = true;
                return true;
            }
            catch
            {
                IsLoaded = false;
                return false;
            }
        }

        /// <summary>
        /// Writes each item as an Int32 length followed by its bytes, truncating any earlier cache.
        /// Null items are skipped. An item whose Serialize returns null throws on data.Length and
        /// is skipped by the inner catch.
        /// </summary>
        public bool SerializeItems()
        {
            try
            {
                if (!Directory.Exists(_metadataFolder))
                    Directory.CreateDirectory(_metadataFolder);

                using (var fs = File.Create(Path.Combine(_metadataFolder, MetadataFileName)))
                {
                    using (var bw = new BinaryWriter(fs))
                    {
                        foreach (var item in _items)
                        {
                            try
                            {
                                if (item == null) 
                                    continue;
                                var data = item.Serialize();
                                bw.Write(data.Length);
                                bw.Write(data);
                            }
                            catch (Exception) { }
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        public void LoadAsync(string destinationFolder)
        {
            // Cleared before the worker starts; Load sets it again when it finishes.
            IsLoaded = false;
            Action<string> worker = Load;
            worker.BeginInvoke(destinationFolder, OnLoadCompleted, null);
        }

        private void OnLoadCompleted(IAsyncResult result)
        {
            Action<string> worker = ((Action<string>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate);
            // A failed load leaves IsLoaded false; the completion is still reported.
            try
            {
                // EndInvoke rethrows any exception Load threw on the worker thread.
                worker.EndInvoke(result);
            }
            catch (Exception ex)
            {
                AvServiceEng.Log.Write("Quarantine load exception: " + ex.Message, false);
            }

            if (LoadCompleted != null)
                LoadCompleted();
        }

        public List<QuarantineItem> Items { get { return _items; } }

        /// <summary>
        /// Helper method - Read a header of the quarantined file
        /// </summary>
        /// <param name="quarantinedFile"></param>
        /// <returns></returns>
        private object GetHeader(string quarantinedFile)
        {
            // Returns null for a missing file or any read error.
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            if (!File.Exists(quarantinedFile))
                return null;

            try
            {
                using (var fr = new FileStream(quarantinedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return GetFromHeader(fr);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Add the file to quarantine
        /// </summary>
        /// <param name="data">File details</param>
        /// <returns></returns>
        public void Add(FileStatusData data)
        {
            // Reads the original file twice, first for the MD5 hash and then for the copy, and
            // does not delete it. BitConverter.ToString formats the hash as hyphen-separated hex
            // pairs.
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            var path = data.FileDetails.Name;
            byte[] hash = null;
            using (var md5 = MD5.Create())
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                hash = md5.ComputeHash(stream);
            }

            // The quarantine name is the folder plus a new GUID in default format.
            var encodedPath = _destinationFolder + "\\" + Guid.NewGuid();
            var item = new QuarantineItem
                                 {
                                     OriginalPath = path,
                                     QuarantinePath = encodedPath,
                                     DateAdded = DateTime.Now.ToBinary(),
                                     Md5 = BitConverter.ToString(hash),
                                     Age = 0,
                                     RiskType = data.MalwareInfo.Type,
                                     MalwareName = data.MalwareInfo.Name,
                                     MalwareDescription = data.MalwareInfo.Message,
                                     Removable = data.MalwareInfo.Removable
                                 };
            // Details that cannot be written leave no quarantine file and fail the add.
            var details = item.Serialize();
            // The header is built before any file is created, so a failure here leaves nothing on
            // disk.
            if (details == null)
                throw new InvalidDataException("Quarantine details cannot be written for " + path);
            data.QuarantineItem = item;

            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destFile = new FileStream(encodedPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // The header length is written as 4 bytes in machine byte order, which
                // GetFromHeader reads back with BitConverter.
                destFile.Write(BitConverter.GetBytes(details.Length), 0, 4);
                destFile.Write(details, 0, details.Length);

                var buf = new byte[1024];
                int readBytes;
                while ((readBytes = fileStream.Read(buf, 0, buf.Length)) > 0)
                {
                    // XOR is its own inverse, so RestoreFromQuarantine undoes this with the same
                    // step. Only readBytes bytes are written, e.g. 300 for a final 300-byte chunk.
                    for (int i = 0; i < buf.Length; i++)
                        buf[i] ^= 0x33;
                    destFile.Write(buf, 0, readBytes);
                }
            }

            // The item joins the list only after the copy completes.
            _items.Add(item);
        }

        /// <summary>
        /// Restore the file from quarantine
        /// </summary>
        /// <param name="filePath"></param>
        public void Restore(string filePath)
        {
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            // Removes list entries by exact, case-sensitive path before anything else, so a failed
            // restore leaves the file on disk but not in the list.
            _items.RemoveAll(i => string.Equals(i.QuarantinePath, filePath));
            if (!File.Exists(filePath))
                return;

            RestoreFromQuarantine(filePath);
            // The list entry is already gone, so this call only deletes the quarantine file.
            Delete(filePath);
        }

        /// <summary>
        /// Delete the file from quarantine
        /// </summary>
        /// <param name="item"></param>
        public void Delete(QuarantineItem item)
        {
            // The file is deleted first; if that throws, the list is left unchanged. Items match
            // on Md5 and original path, and only the first match is removed.
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            try
            {
                File.Delete(item.QuarantinePath);
                foreach (var i in _items)
                {
                    if (item.Equals(i))
                    {
                        _items.Remove(i);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Delete the file from quarantine
        /// </summary>
        /// <param name="path"></param>
        public void Delete(string path)
        {
            // Matches the quarantine path ignoring case and removes only the first match; break
            // ends the loop right after Remove.
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            try
            {
                File.Delete(path);
                foreach (var i in _items)
                {
                    if (string.Equals(i.QuarantinePath, path, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _items.Remove(i);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Helper method
        /// </summary>
        /// <param name="quarantineFile"></param>
        private static void RestoreFromQuarantine(string quarantineFile)
        {
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            using (var fileStream = new FileStream(quarantineFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Reading the header leaves the stream at the start of the encoded content.
                var item = GetFromHeader(fileStream);

                var originalPath = item.OriginalPath;
                var directory = Path.GetDirectoryName(item.OriginalPath);

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Recreates the original path, overwriting any file already there.
                using (var dest = new FileStream(originalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    var buf = new byte[1024];
                    int readBytes;
                    while ((readBytes = fileStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < buf.Length; i++)
                            buf[i] ^= 0x33;
                        dest.Write(buf, 0, readBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Helper method - Deserialize DetectionHistory item from file
        /// </summary>
        /// <param name="fr">file reader</param>
        /// <returns></returns>
        private static QuarantineItem GetFromHeader(FileStream fr)
        {
            // Needs exactly 4 length bytes and then exactly that many header bytes in a single
            // read; a short read gives null.
            var lengthBuf = new byte[4];
            if (fr.Read(lengthBuf, 0, 4) != 4)
                return null;

            var length = BitConverter.ToInt32(lengthBuf, 0);
            var itemDetailsBuf = new byte[length];
            if (fr.Read(itemDetailsBuf, 0, length) != length)
                return null;

            return QuarantineItem.Deserialize(itemDetailsBuf);
        }

        /// <summary>
        /// Get item from quarantine, maybe used for book file to quarantine
        /// </summary>
        /// <param name="quarantinePath">path of the file in quarantne</param>
        /// <returns></returns>
        public QuarantineItem GetItem(string quarantinePath)
        {
            // Finds the first item whose quarantine path matches ignoring case, or returns null.
            Wow64Interop.DisableWow64FSRedirection(ref AvServiceEng.Wow64Value);

            foreach (var item in _items)
            {
                if (string.Equals(quarantinePath, item.QuarantinePath, StringComparison.CurrentCultureIgnoreCase))
                    return item;
            }

            return null;
        }

        #region IEnumerable<QuarantineItem> Members

        public IEnumerator<QuarantineItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    [Serializable]
    public class QuarantineItem
    {
        public string OriginalPath;
        public string QuarantinePath;
        public string RiskType;
        public string Md5;
        public string MalwareName;
        public string MalwareDescription;
        public long DateAdded;
        /// <summary>
        /// Days since DateAdded; not part of the serialized bytes, recomputed by GetAge.
        /// </summary>
        public int  Age;
        public uint Removable;

        public override string ToString()
        {
            return OriginalPath;
        }

        public bool Equals(QuarantineItem value)
        {
            // Md5 is compared exactly and the path ignoring case; a null value throws.
            return Md5 == value.Md5 && string.Equals(OriginalPath, value.OriginalPath, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The field order must match Deserialize. Strings are written length-prefixed in UTF-8, so
        /// a null string field throws, is logged, and gives a null result.
        /// </summary>
        public byte[] Serialize()
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    using (var bw = new BinaryWriter(ms, Encoding.UTF8))
                    {
                        bw.Write(OriginalPath);
                        bw.Write(QuarantinePath);
                        bw.Write(RiskType);
                        bw.Write(Md5);
                        bw.Write(MalwareName);
                        bw.Write(MalwareDescription);
                        bw.Write(DateAdded);
                        bw.Write(Removable);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception e)
            {
                AvServiceEng.Log.Write("Quarantine Serialize exception: " + e.StackTrace, false);
                return null;
            }
        }

        /// <summary>
        /// Reads the fields in Serialize's order; any failure is logged and gives null.
        /// </summary>
        public static QuarantineItem Deserialize(byte[] data)
        {
            var item = new QuarantineItem();

            try
            {
                using (var ms = new MemoryStream(data))
                {
                    using (var br = new BinaryReader(ms, Encoding.UTF8))
                    {
                        item.OriginalPath = br.ReadString();
                        item.QuarantinePath = br.ReadString();
                        item.RiskType = br.ReadString();
                        item.Md5 = br.ReadString();
                        item.MalwareName = br.ReadString();
                        item.MalwareDescription = br.ReadString();
                        item.DateAdded = br.ReadInt64();
                        item.Removable = br.ReadUInt32();
                    }
                }

                item.Age = item.GetAge();
                return item;
            }
            catch (Exception e)
            {
                AvServiceEng.Log.Write("Quarantine Deserialize exception: " + e.StackTrace, false);
                return null;
            }
        }

        public int GetAge()
        {
            // Rounds to the nearest whole day with Math.Round's default rounding: 1.6 days gives
            // 2, 0.4 gives 0, 2.5 gives 2.
            return (int)Math.Round(DateTime.Now.Subtract(DateTime.FromBinary(DateAdded)).TotalDays);
        }
    }
}
