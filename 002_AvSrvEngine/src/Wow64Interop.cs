/*
 * Declares the Kernel32 calls that turn off WOW64 file-system redirection for the calling thread
 * and restore it. The value written into ptr by the first call must be passed to the second.
 */
using System;
using System.Runtime.InteropServices;
namespace AvSrvEngine
{
    public class Wow64Interop
	{
        private const string Kernel32dll = "Kernel32.Dll";
        
        [DllImport(Kernel32dll, EntryPoint = "Wow64DisableWow64FsRedirection")]
        public static extern bool DisableWow64FSRedirection(ref IntPtr ptr);
        [DllImport(Kernel32dll, EntryPoint = "Wow64RevertWow64FsRedirection")]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
	}
}
