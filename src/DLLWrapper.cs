using System;
using System.Runtime.InteropServices;

namespace SignApp
{
    /// <summary>
    /// Loads the pad's driver at run time and hands its exports out as delegates.
    /// </summary>
    public static class DLLWrapper
    {
        #region kernel32

        // "kernel32" without ".dll", so that off Windows Mono looks for libkernel32.so beside the exe.
        [DllImport("kernel32", EntryPoint = "LoadLibraryA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr NativeLoadLibrary(string lpFileName);

        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr NativeGetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32", EntryPoint = "FreeLibrary")]
        private static extern bool NativeFreeLibrary(IntPtr hModule);

        #endregion

        /// <summary>
        /// Returns the module handle, or IntPtr.Zero when the library can't be loaded.
        /// </summary>
        public static IntPtr LoadLibrary(string strDllName)
        {
            return NativeLoadLibrary(strDllName);
        }

        /// <summary>
        /// Returns the export as a delegate of delegateType, or null when the module lacks it.
        /// </summary>
        public static Delegate GetFunctionAddress(IntPtr hModule, string strFunctionName, Type delegateType)
        {
            IntPtr pFunction = NativeGetProcAddress(hModule, strFunctionName);
            if (pFunction == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.GetDelegateForFunctionPointer(pFunction, delegateType);
        }

        public static bool FreeLibrary(IntPtr hModule)
        {
            return NativeFreeLibrary(hModule);
        }

        /// <summary>
        /// The Win32 error code of the last failed LoadLibrary.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
