/*
 * Holds one scan finding: a name, file type and level, plus optional scanner flags, scan status,
 * malware details and an in-archive name. Its instances also act as a comparer for hashed
 * collections. Two findings are equal when name and level match, and the hash uses the name alone,
 * so equal findings always share a hash.
 */
using SavapiNET;
using System;
using System.Collections.Generic;

namespace AvSrvEngine
{
	public class CollectThreats : IEqualityComparer<CollectThreats>
    {
        public CollectThreats(string name, FileType type, uint level)
        {
            DetailsName = name;
            DetailType = type;
            DetailLevel = level;
        }
        public CollectThreats() { }
        public CollectThreats(string name, FileType type, uint level,
            Flags flags, ScanStatus scanAnswer, MalwareInfo malwareInfo,
            string inArchiveDetailsName)
            : this(name, type, level)
        {
            Flags = flags;
            ScanAnswer = scanAnswer;
            MalwareInfo = malwareInfo;
            InArchiveName = inArchiveDetailsName;
        }


        /// <summary>
        /// Only name and level count, so two findings with the same name and level match even when
        /// their type, flags or malware details differ.
        /// </summary>
        public bool Equals(CollectThreats x, CollectThreats y)
        {
            return (x.DetailsName == y.DetailsName) &&
                (x.DetailLevel == y.DetailLevel);
        }

        public int GetHashCode(CollectThreats obj)
        {
            return obj.DetailsName.GetHashCode();
        }
        public string DetailsName { get; set; }
        public FileType DetailType { get; set; }
        public uint DetailLevel { get; set; }
        public Flags Flags { get; set; }
        public ScanStatus ScanAnswer { get; set; }
        public MalwareInfo MalwareInfo { get; set; }
        public string InArchiveName { get; set; }
    };
}
