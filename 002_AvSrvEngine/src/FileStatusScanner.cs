/*
 * Carries one file's scan result as text fields for path, status and malware, beside the scanner's
 * own status data.
 */
using SavapiNET;

namespace AvSrvEngine
{
    public struct FileStatusScanner
    {
        public string Path { get; set; }

        public string Status { get; set; }

        public string MalwareType { get; set; }

        public string Malware { get; set; }

        public FileStatusData FileStatusDataFromScanner { get; set; }
    }
}
