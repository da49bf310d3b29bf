using System;

namespace Genie.Pipes
{
    /// <summary>
    /// Thin wrapper over a native client handle; all transport work happens in the native library.
    /// </summary>
    public class PipeClient : IDisposable
    {
        private readonly IntPtr _nativeClient;
        
        /// <summary>
        /// Volatile so a Dispose on one thread is seen by others without taking the lock.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _connected;
        public bool Connected
        {
            get { return _connected; }
            private set { _connected = value; }
        }

        private readonly Object _disposeLock = new Object();

        /// <summary>
        /// The native handle is created here and is released only by Dispose, which the finalizer
        /// also calls.
        /// </summary>
        public PipeClient(string pipeName, bool bUseLocalEvent)
        {
            _nativeClient = Win32.CreatePipeClient(pipeName, bUseLocalEvent);
        }

        /// <summary>
        /// Connected reflects only the result of the latest Connect call; it is never cleared when
        /// a later send fails.
        /// </summary>
        public bool Connect()
        {
            _connected = Win32.ConnectPipeClient(_nativeClient);
            return _connected;
        }

        public void Read()
        {
            throw new NotImplementedException("Client reads are not yet supported!");
        }

        public void Stop()
        {
        }

        /// <summary>
        /// The finalizer destroys the native handle of a client that is never disposed.
        /// </summary>
        ~PipeClient()
        {
            Stop();
            // A constructor that threw, perhaps because the library is missing, left no native
            // handle.
            if (_nativeClient != IntPtr.Zero)
                Dispose();
        }

        public void Dispose()
        {
            // Unlocked check as a fast path; the locked re-check below ensures that only one
            // caller reaches the native destroy.
            if (!_disposed)
            {
                var lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(_disposeLock, ref lockTaken);
                    // If we are already disposed, exit
                    if (_disposed)
                        return;

                    _disposed = true;
                }

                finally
                {
                    if (lockTaken)
                        System.Threading.Monitor.Exit(_disposeLock);
                }

                // Called outside the lock; the flag already set above keeps a second caller from
                // reaching this line.
                Win32.DestroyPipeClient(_nativeClient);
            }
        }

        public bool SendMessage(string message, MessageDeliveryOption option = MessageDeliveryOption.HangIfBusy)
        {
            if (!_connected)
                throw new NotConnectedException("Connection to server not established!");

            // A false result is turned into an exception, so this method returns true or throws.
            var result = Win32.SendPipeMessage(_nativeClient, message, option);
            if (!result)
                throw new ServerDisconnectedException("Server disconnected!");

            return result;
        }
    }
}
