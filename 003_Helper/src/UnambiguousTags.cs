using System;
using Microsoft.Win32;

namespace Helper
{
    /// <summary>
    /// An id of this installation, made once and kept beside the registration key.
    /// </summary>
    public static class UnambiguousTags
    {
        public static string GetUid()
        {
            if (Registry.GetValue(Helper.UserKey, "Uid", null) is string uid)
                return uid;
            uid = Guid.NewGuid().ToString();
            Registry.SetValue(Helper.UserKey, "Uid", uid);
            return uid;
        }
    }
}
