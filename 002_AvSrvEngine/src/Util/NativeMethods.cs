using System;
using System.Runtime.InteropServices;
using AvServiceEngine.ElamWrapper;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// Imports of the security-center bridge, which WscNotifier loads from the MotifLib folder, and
    /// of kernel32 for loading it. Kept beside WscNotifier so the name does not meet SavapiNET's.
    /// </summary>
    internal static class NativeMethods
    {
        private const string Amswsc = "amswsccomm.dll";

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr module);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_set_log_callback(AMSWSC_LOG_CALLBACK callback, AMSWSC_LOG_LEVEL level, log_user_data_t_ userData);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_authenticate(ref AMSWSC_AUTH_DATA auth);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_register_remediation(string exeFilePath, string providerName, string bundleFolderPath);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_unregister_remediation();

        [DllImport(Amswsc)]
        public static extern int AMSWSC_prepare_uninstall();

        [DllImport(Amswsc)]
        public static extern int AMSWSC_shutdown_protected_service();

        [DllImport(Amswsc)]
        public static extern int AMSWSC_update_status(WSC_SECURITY_PRODUCT_STATE state, bool upToDate);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_update_settings_substatus(WSC_SECURITY_PRODUCT_SUBSTATUS substatus);

        [DllImport(Amswsc)]
        public static extern int AMSWSC_notify_expiration(int days);
    }
}
