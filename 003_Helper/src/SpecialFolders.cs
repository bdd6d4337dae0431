using System;
using System.IO;

namespace Helper
{
    public enum SpecialFolder
    {
        Downloads,
        Desktop
    }

    /// <summary>
    /// Known folders that Environment.SpecialFolder lacks (Downloads) or names differently.
    /// </summary>
    public static class SpecialFolders
    {
        public static string GetPath(SpecialFolder folder)
        {
            return folder == SpecialFolder.Desktop
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }
}
