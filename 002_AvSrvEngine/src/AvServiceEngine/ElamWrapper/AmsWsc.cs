using System;
using System.Runtime.InteropServices;

namespace AvServiceEngine.ElamWrapper
{
    // ReSharper disable InconsistentNaming

    /// <summary>
    /// Return codes of the security-center bridge (amswsccomm.dll).
    /// </summary>
    public static class ErrorCodes
    {
        public const int AMSWSC_E_SUCCESS = 0;
    }

    /// <summary>
    /// Product state as the Security Center takes it (wscapi.h): 0 is on, 1 is off.
    /// </summary>
    public enum WSC_SECURITY_PRODUCT_STATE
    {
        WSC_SECURITY_PRODUCT_STATE_ON = 0,
        WSC_SECURITY_PRODUCT_STATE_OFF = 1,
    }

    /// <summary>
    /// Settings sub-status as the Security Center takes it (wscapi.h).
    /// </summary>
    public enum WSC_SECURITY_PRODUCT_SUBSTATUS
    {
    }

    public enum AMSWSC_LOG_LEVEL
    {
        AMSWSC_LOG_DEBUG = 0,
    }

    /// <summary>
    /// What AMSWSC_authenticate checks: the licence key file and the product it is for.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AMSWSC_AUTH_DATA
    {
        public string key_path;
        public uint product_id;
        public uint api_major_version;
        public uint api_minor_version;
    }

    /// <summary>
    /// Handed to the log callback with every message; LogFile is where the library itself may log.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct log_user_data_t_
    {
        public string LogFile;
    }

    public delegate void AMSWSC_LOG_CALLBACK(AMSWSC_LOG_LEVEL level, string message, IntPtr userData);
}
