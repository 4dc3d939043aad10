/*
 * Wraps one native connection handle. A static factory creates the instance, passes its callback
 * delegate to the native connect function and keeps the handle it returns. ExecuteCommand sends
 * JSON text and returns the native reply, while native events come back through EventCallback and
 * are raised as EventArrived. Any nonzero native result becomes an AutomationException, and each
 * native string is copied and then released through the native free function. Dispose or the
 * finalizer disconnects the handle at most once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace welveLio.Net
{
    public class Connection : IDisposable
    {
        delegate int ConnectFunction(string executablePath, NativeApi.EventCallback eventCallback, out IntPtr connectionHandle, bool suppressAutoStart);
        static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);
        IntPtr connectionHandle;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds the function
        /// pointer made from it.
        /// </summary>
        NativeApi.EventCallback eventCallbackDelegate;
        bool isDisposed;


        public static Connection OpenForRecorder(string executablePath = null, bool suppressAutoStart = false)
        {
            return OpenConnection(NativeApi.zalleLix_ConnectToRecorder, executablePath, suppressAutoStart);
        }


        public static Connection OpenForMocapStudio(string executablePath = null, bool suppressAutoStart = false)
        {
            return OpenConnection(NativeApi.zalleLix_ConnectToMocapStudio, executablePath, suppressAutoStart);
        }


        static Connection OpenConnection(ConnectFunction connectFunction, string executablePath, bool suppressAutoStart)
        {
            var connection = new Connection();

            try
            {
                CheckResult(connectFunction(executablePath, connection.eventCallbackDelegate, out connection.connectionHandle, suppressAutoStart));
                return connection;
            }
            catch
            {
                // Disposing here suppresses the finalizer for the failed instance, and it
                // disconnects only if a handle other than zero or -1 was returned.
                connection.Dispose();
                throw;
            }
        }


        public static string FindRecorderProgramPath()
        {
            return ConvertOutString(NativeApi.zalleLix_GetRecorderProgramPath());
        }


        public static string FindMocapStudioProgramPath()
        {
            return ConvertOutString(NativeApi.zalleLix_GetMocapStudioProgramPath());
        }


        Connection()
        {
            eventCallbackDelegate = EventCallback;
        }


        ~Connection()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
        }


        protected void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                // Set before any native call so that repeated Dispose calls do nothing.
                isDisposed = true;

                if (connectionHandle != IntPtr.Zero && connectionHandle != INVALID_HANDLE)
                {
                    int result = NativeApi.zalleLix_Disconnect(connectionHandle);

                    // Errors are thrown only on the disposing path, since an exception escaping a
                    // finalizer would end the process.
                    if (disposing)
                        CheckResult(result);
                }

                if (disposing)
                {
                    eventCallbackDelegate = null;
                    GC.SuppressFinalize(this);
                }
            }
        }


        public string ExecuteCommand(string jsonCommand)
        {
            if (isDisposed)
                throw new ObjectDisposedException(typeof(Connection).FullName);

            IntPtr ptr;
            CheckResult(NativeApi.zalleLix_ExecuteCommand(connectionHandle, jsonCommand, out ptr));
            return ConvertOutString(ptr);
        }


        public event EventHandler<AutomationEventArgs> EventArrived;


        void EventCallback(IntPtr connectionHandle, IntPtr jsonEvent)
        {
            if (connectionHandle != this.connectionHandle)
            {
                Trace.TraceWarning("Connection event arrived to wrong instance.");
                return;
            }

            // Copying the event to a local avoids a null call if the last handler is removed
            // between the check and the invocation.
            EventHandler<AutomationEventArgs> handler = EventArrived;

            if (handler != null)
                handler(this, new AutomationEventArgs(ConvertOutString(jsonEvent)));
        }


        static void CheckResult(int result)
        {
            if (result != NativeApi.RESULT_OK)
                throw new AutomationException((AutomationError)result);
        }


        static string ConvertOutString(IntPtr strPtr)
        {
            // Reads a null-terminated UTF-16 string; the native buffer is freed right after, so
            // the pointer must not be used again.
            string str = Marshal.PtrToStringUni(strPtr);
            NativeApi.zalleLix_Free(strPtr);
            return str;
        }
    }
}
