/*
 * Declares the native entry points used by Connection, all with the Cdecl convention. Strings go
 * in as UTF-16, while strings coming out are returned as pointers that the caller must pass to
 * zalleLix_Free. The event callback is a separate delegate type that native code calls with the
 * connection handle and a JSON string pointer.
 */
using System;
using System.Runtime.InteropServices;


namespace welveLio.Net
{
    static class NativeApi
    {
        #region Constants

        const string DLL_NAME = "welveLio.dll";
        /// <summary>
        /// Every int-returning entry point reports success with this value, and Connection turns
        /// any other value into an AutomationException.
        /// </summary>
        public const int RESULT_OK = 0;

        #endregion

        #region PInvoke

        /// <summary>
        /// The callback is marshalled as a function pointer, so the managed delegate must stay
        /// reachable for as long as native code may call it; suppressAutoStart is marshalled by
        /// default as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_ConnectToRecorder", CharSet = CharSet.Unicode)]
        public static extern int zalleLix_ConnectToRecorder(
            [In] string executablePath,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] EventCallback eventCallback,
            out IntPtr connectionHandle,
            bool suppressAutoStart);


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_ConnectToMocapStudio", CharSet = CharSet.Unicode)]
        public static extern int zalleLix_ConnectToMocapStudio(
            [In] string executablePath,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] EventCallback eventCallback,
            out IntPtr connectionHandle,
            bool suppressAutoStart);


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_Disconnect")]
        public static extern int zalleLix_Disconnect(IntPtr connection);


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_ExecuteCommand", CharSet = CharSet.Unicode)]
        public static extern int zalleLix_ExecuteCommand(
            [In] IntPtr connection,
            [In] string jsonCommand,
            out IntPtr jsonResponse);


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_Free")]
        public static extern bool zalleLix_Free(IntPtr ptr);


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_GetRecorderProgramPath")]
        public static extern IntPtr zalleLix_GetRecorderProgramPath();


        [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "zalleLix_GetMocapStudioProgramPath")]
        public static extern IntPtr zalleLix_GetMocapStudioProgramPath();

        #endregion

        #region Other

        /// <summary>
        /// Winapi is the platform default convention, which differs from Cdecl on 32-bit Windows;
        /// Connection passes the jsonEvent pointer to ConvertOutString, which frees it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate void EventCallback(
            [In] IntPtr connectionHandle,
            [In] IntPtr jsonEvent);

        #endregion
    }
}
