using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using AvServiceEngine.Util;
using Setup;

namespace AvSrvEngine
{
    /// <summary>
    /// The user's always-allowed list: files, folders and patterns whose detections are not
    /// reported. Kept in the file the client writes (AlwaysAllowedList.bin in the application data).
    /// </summary>
    public class AlwaysAllowed
    {
        public static string FilePath => Path.Combine(Installation.AppData, "AlwaysAllowedList.bin");

        public List<ExcludedItem> Items { get; private set; } = new List<ExcludedItem>();

        public static AlwaysAllowed Load()
        {
            return Load(FilePath);
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        public static AlwaysAllowed Load(string path)
        {
            var list = new AlwaysAllowed();
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    list.Items = (List<ExcludedItem>)new BinaryFormatter { Binder = new ServiceTypesBinder() }.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                // no list yet
            }
            return list;
        }

        public void SaveContent()
        {
            using (var stream = File.Create(FilePath))
            {
                new BinaryFormatter().Serialize(stream, Items);
            }
        }

        public bool EraseFromDisk()
        {
            return EraseFromDisk(FilePath);
        }

        public bool EraseFromDisk(string path)
        {
            return path.SilentDelete();
        }
    }
}
