/*
 * Holds the product id, API version and the engine, VDF and key file paths that Savapi.Initialize
 * copies into the native init structure; ReloadEngine clones an instance and changes only its
 * engine and VDF directories.
 */
namespace SavapiNET
{
    /// <summary>
    /// The initialization properties used in SAVAPI engine
    /// </summary>
    public class SavapiGlobalInitProperties
    {
        private uint apiMajorVersion = 5;
        private uint apiMinorVersion = 3;
        /// <summary>
        /// These path defaults read Savapi.SavapiSdkBinPath when each instance is constructed, so
        /// changing that path later leaves existing instances unchanged.
        /// </summary>
        private string engineDirectoryPath = Savapi.SavapiSdkBinPath;
        private string vdfsDirectoryPath = Savapi.SavapiSdkBinPath;
        private string avllDirectoryPath = Savapi.SavapiSdkBinPath;

        private string keyFile = System.IO.Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY");
        public uint ProductId { get; set; }
        public string KeyFileName { get { return keyFile; } set { keyFile = value; } }

        public uint ApiMajorVersion { get { return apiMajorVersion; } set { apiMajorVersion = value; } }

        public uint ApiMinorVersion { get { return apiMinorVersion; } set { apiMinorVersion = value; } }

        public string EngineDirectoryPath { get { return engineDirectoryPath; } set {engineDirectoryPath = value; } }

        public string VdfsDirectoryPath { get { return vdfsDirectoryPath; } set {vdfsDirectoryPath = value; } }

        public string AvDllDirectoryPath { get { return avllDirectoryPath; } set {avllDirectoryPath = value; } }

        /// <summary>
        /// Shallow copy, but every field is a uint or an immutable string, so setting paths on the
        /// clone leaves the original untouched.
        /// </summary>
        public SavapiGlobalInitProperties Clone()
        {
            return (SavapiGlobalInitProperties)MemberwiseClone();
        }
    }
}
