using System.Linq;
using Microsoft.Win32;

namespace AvServiceEngine
{
    /// <summary>
    /// Removal of files that are locked now: the file goes into the Session Manager's
    /// PendingFileRenameOperations (what MoveFileEx with MOVEFILE_DELAY_UNTIL_REBOOT writes), a path
    /// followed by an empty target, which Windows deletes at its next start.
    /// </summary>
    public static class DeleteOnReboot
    {
        private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string PendingOperations = "PendingFileRenameOperations";

        public static void Delete(string path)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SessionManager))
            {
                var pending = key.GetValue(PendingOperations) as string[] ?? new string[0];
                key.SetValue(PendingOperations, pending.Concat(new[] { @"\??\" + path, string.Empty }).ToArray(), RegistryValueKind.MultiString);
            }
        }
    }
}
