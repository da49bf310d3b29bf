/*
 * Receives text messages from local clients through named shared memory and events instead of a
 * pipe. Start claims a session-wide mutex named after the stub and runs a listener thread. The
 * listener publishes the next client index in a small shared map and prepares that client's memory
 * slot and three events. It then releases one waiting client and, once that client reports it has
 * connected, hands the slot to a new reader thread. Each reader waits until its client writes a
 * chunk or goes away, then copies out a hex length header and UTF-16 text and acknowledges the
 * chunk. When the client flags the last chunk, the reader raises MessageReceived with the joined
 * text. The _readThreads table, locked on itself, lets Stop abort every reader after the listener.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;


namespace Genie.Pipes
{
    public class PipeServer : IDisposable
    {
        /// <summary>
        /// wstrings
        /// </summary>
        public static int BUFFER_SIZE = 4096;
        /// <summary>
        /// 4096 - 50 = 4046.
        /// </summary>
        public static int CHUNK_SIZE = BUFFER_SIZE - 50;

        /// <summary>
        /// One client's slot: a 4096-byte named shared view with its mapping handle, events for the
        /// client's write, the server's acknowledgement and the end of a message, and the client's
        /// alive mutex once the reader opens it. The listener fills the fields, and the reader owns
        /// and disposes the slot.
        /// </summary>
        public class Client : IDisposable
        {
            /// <summary>
            /// Guarded by _disposeLock, so only the first Dispose call releases the handles and any
            /// later call returns at once.
            /// </summary>
            private bool _disposed;

            public IntPtr Handle;
            public AclEvent ClientWriteEvent;
            public AclEvent ServerReadEvent;
            public AclEvent ClientDoneEvent;
            public Mutex ClientAliveMutex;
            public int ClientIndex;
            public IntPtr MemoryMap;

            public void Dispose()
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

                // Dispose once

                if (ClientWriteEvent != null)
                    ClientWriteEvent.Close();
                if (ServerReadEvent != null)
                    ServerReadEvent.Close();
                if (ClientDoneEvent != null)
                    ClientDoneEvent.Close();
                if (ClientAliveMutex != null)
                    ClientAliveMutex.Close();
                // The view is unmapped before its mapping handle is closed.
                Win32.UnmapViewOfFile(MemoryMap);
                Win32.CloseHandle(Handle);
            }

            private readonly Object _disposeLock = new Object();
        }

        /// <summary>
        /// Gets the slot that the message came in on and the whole text joined from all of its
        /// chunks.
        /// </summary>
        public delegate void MessageReceivedDelegate(Client client, string message);

        /// <summary>
        /// Each handler is started asynchronously through BeginInvoke, so handlers can run at the
        /// same time as each other and as later messages.
        /// </summary>
        public event MessageReceivedDelegate MessageReceived;

        private Thread _listenThread;

        private readonly String _pipeStub;
        /// <summary>
        /// Maps a client index to its reader thread. Every access locks on the dictionary itself,
        /// because the listener, the readers and Stop all touch it.
        /// </summary>
        private readonly Dictionary<int, Thread> _readThreads = new Dictionary<Int32, Thread>();
        /// <summary>
        /// Manual-reset, so it stays set after the listener signals it, until Stop resets it.
        /// </summary>
        private readonly ManualResetEvent _serverReady = new ManualResetEvent(false);
        /// <summary>
        /// Starts at 0 and grows by one for each slot prepared. Nothing resets it, so after a
        /// restart the numbering goes on from where it stopped.
        /// </summary>
        private volatile int _clientIndex;

        private readonly Object _disposeLock = new Object();
        private bool _disposed = false;

        public PipeServer(String pipeName)
        {
            _pipeStub = pipeName;
        }

        public Boolean Running { get; private set; }

        /// <summary>
        /// Calling Start twice in one process throws DuplicateServerException: the first mutex
        /// handle is still open, so createdNew comes back false.
        /// </summary>
        public void Start()
        {
            var mutexAcl = new MutexSecurity();
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            mutexAcl.AddAccessRule(new MutexAccessRule(everyone, MutexRights.FullControl, AccessControlType.Allow));

            bool createdNew;

            // The "Local\" prefix puts the name in the session namespace. The mutex is created
            // unowned, and the listener thread takes ownership later.
            var server = new Mutex(false, String.Format("Local\\{0}_server", _pipeStub), out createdNew, mutexAcl);
            if (!createdNew)
                throw new DuplicateServerException("Server with the same name already exists!");

            _listenThread = new Thread(ListenForClients) { IsBackground = true };
            _listenThread.Start(server);
            // Start returns only once the listener has built its shared map and events and has set
            // _serverReady.
            _serverReady.WaitOne();

            Running = true;
        }

        /// <summary>
        /// A server that is never stopped stops itself when it is finalized.
        /// </summary>
        ~PipeServer()
        {
            Stop();
        }

        public void Stop()
        {
            if (!Running)
                return;

            // Aborting the listener ends the loop without running its KeepAlive calls; the threads
            // are background threads in any case. Join waits until its finally has closed the
            // server's objects, and the reset makes a later Start wait for the new ones.
            _listenThread.Abort();
            _listenThread.Join();
            _serverReady.Reset();

            var lockTaken = false;
            try
            {
                Monitor.Enter(_readThreads, ref lockTaken);
                // Aborting a reader raises ThreadAbortException in it, so its using block still
                // disposes that reader's slot.
                foreach (var thread in _readThreads.Values)
                    thread.Abort();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_readThreads);
            }

            Running = false;
        }

        public void Dispose()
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

            // Called after the flag is set, so a second Dispose does nothing. Stop also returns
            // early when the server is not running.
            Stop();
        }

        private void ListenForClients(object mutexObject)
        {
            var server = (Mutex) mutexObject;

            // Auto-reset, so each Set below releases one waiting client for the one slot that is
            // ready.
            var availClientEvent = new AclEvent(false, EventResetMode.AutoReset, String.Format("Local\\{0}_listener", _pipeStub));

            // The listener thread holds the server mutex for as long as it runs. The finally block
            // closes it.
            server.WaitOne();

            // A 22-byte mapping backed by the paging file and named after the stub. It holds the
            // index of the next free slot.
            var availMap = Win32.CreateFileMapping(
                (IntPtr) (-1),
                IntPtr.Zero,
                Win32.FileMapProtection.PageReadWrite,
                0,
                22,
                String.Format("Local\\{0}", _pipeStub));

            var availView = Win32.MapViewOfFile(availMap, Win32.FileMapAccess.FileMapAllAccess, 0, 0, 0);

            // The client sets this event after it has taken the published slot. Being auto-reset,
            // each Set allows one hand-off.
            var clientConnectEvent = new AclEvent(false, EventResetMode.AutoReset, String.Format("Local\\{0}_connect", _pipeStub));

            // Stop aborts this thread; the finally below closes the slot that no reader owns yet
            // and the server's own objects, so that a restart finds none of them.
            Client client = null;
            try
            {
                _serverReady.Set();

                // DateTime.Today is always earlier than itself plus one hour, so the loop can end
                // only by abort or by an exception.
                while (DateTime.Today < DateTime.Today + new TimeSpan(1,0,0))
                {
                    // "D10" pads the index to ten digits. For example, 7 becomes "0000000007",
                    // which is 20 UTF-16 bytes and fits in the 22-byte map.
                    byte[] index = Encoding.Unicode.GetBytes(String.Format("{0:D10}", _clientIndex));
                    Marshal.Copy(index, 0, availView, index.Length);

                    // Each slot gets its own names built from the stub and the index, e.g.
                    // "Local\stub_7" and "Local\stub_cwrite7". The 4096 bytes hold a 20-byte
                    // header and up to 4076 bytes of text.
                    var map = Win32.CreateFileMapping(
                        (IntPtr) (-1),
                        IntPtr.Zero,
                        Win32.FileMapProtection.PageReadWrite,
                        0,
                        (uint) BUFFER_SIZE,
                        String.Format("Local\\{0}_{1}", _pipeStub, _clientIndex));

                    client = new Client()
                        {
                            Handle = map,
                            MemoryMap = Win32.MapViewOfFile(map, Win32.FileMapAccess.FileMapAllAccess, 0, 0, 0),
                            ClientIndex = _clientIndex,
                            ClientWriteEvent =
                                new AclEvent(false, EventResetMode.AutoReset,
                                             String.Format("Local\\{0}_cwrite{1}", _pipeStub, _clientIndex)),
                            ServerReadEvent =
                                new AclEvent(false, EventResetMode.AutoReset,
                                             String.Format("Local\\{0}_sread{1}", _pipeStub, _clientIndex)),
                            ClientDoneEvent =
                                new AclEvent(false, EventResetMode.AutoReset,
                                             String.Format("Local\\{0}_cdone{1}", _pipeStub, _clientIndex))
                        };
                    // Incremented only after the slot is built, so the next pass creates new names
                    // and the published index moves on.
                    _clientIndex++;

                    availClientEvent.Set();
                    // There is no timeout: the listener blocks here until some client reports that
                    // it has connected.
                    clientConnectEvent.WaitOne();
                    var thread = new Thread(Read) {IsBackground = true};

                    var lockTaken = false;
                    try
                    {
                        Monitor.Enter(_readThreads, ref lockTaken);
                        // The key is unique because indices only increase.
                        _readThreads[client.ClientIndex] = thread;
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(_readThreads);
                    }

                    thread.Start(client);
                    // From here the reader disposes the slot.
                    client = null;
                }

                GC.KeepAlive(server);
                GC.KeepAlive(clientConnectEvent);
                GC.KeepAlive(availClientEvent);
            }
            finally
            {
                // The slot is non-null only between its creation and the hand-off to a reader, so
                // an abort at that point disposes it here.
                if (client != null)
                    client.Dispose();
                clientConnectEvent.Close();
                Win32.UnmapViewOfFile(availView);
                Win32.CloseHandle(availMap);
                availClientEvent.Close();
                server.Close();
            }
        }

        private void Read(object clientObj)
        {
            // The using block disposes the slot whether the reader breaks out of the loop, returns
            // early or is aborted.
            using (var client = (Client)clientObj)
            {

                var bytes = new byte[BUFFER_SIZE];
                var message = new StringBuilder(BUFFER_SIZE);

                try
                {
                    // The client is expected to create this mutex. If it can't be opened, any
                    // exception removes this reader from the table, and the using block disposes
                    // the slot.
                    client.ClientAliveMutex = Mutex.OpenExisting(
                        String.Format("Local\\{0}_alive{1}", _pipeStub, client.ClientIndex));
                }
                catch (Exception)
                {
                    // someone tried to connect
                    var removeLockTaken = false;
                    try
                    {
                        Monitor.Enter(_readThreads, ref removeLockTaken);
                        _readThreads.Remove(client.ClientIndex);
                    }
                    finally
                    {
                        if (removeLockTaken)
                            Monitor.Exit(_readThreads);
                    }
                    return;
                }

                // Index 0 is the alive mutex and index 1 is the write event. When both are
                // signaled, WaitAny reports the lower index.
                var waitHandles = new WaitHandle[] {client.ClientAliveMutex, client.ClientWriteEvent};

                while (true)
                {
                    int index;

                    try
                    {
                        index = WaitHandle.WaitAny(waitHandles);
                        // Getting the alive mutex, either normally or as AbandonedMutexException,
                        // means the client no longer holds it. The zero-timeout check reads one
                        // last pending write before the loop stops. If that write is set, the
                        // check also consumes the auto-reset event.
                        if (index == 0 && !client.ClientWriteEvent.WaitOne(0, false))
                            break;
                    }
                    catch (AbandonedMutexException)
                    {
                        // client died
                        if (!client.ClientWriteEvent.WaitOne(0, false))
                            break;
                    }

                    // Checked before the copy. This consumes the auto-reset flag that marks the
                    // current chunk as the last one of a message.
                    var clientDone = client.ClientDoneEvent.WaitOne(0, false);
                    // The whole 4096-byte slot is copied, whatever the length of the chunk.
                    Marshal.Copy(client.MemoryMap, bytes, 0, bytes.Length);
                    int len;
                    // The first 20 bytes are ten UTF-16 characters read as a hex byte count. For
                    // example, "000000001A" is 26 bytes, or 13 characters. A header that won't
                    // parse, or a count outside 0 to 4076, ends the reader.
                    if (!Int32.TryParse(Encoding.Unicode.GetString(bytes, 0, 20),
                                        System.Globalization.NumberStyles.HexNumber,
                                        System.Globalization.CultureInfo.InvariantCulture, out len)
                        || len < 0 || len > bytes.Length - 20)
                        break;
                    message.Append(Encoding.Unicode.GetString(bytes, 20, len));

                    // Set only after the copy. This tells the client that the slot is free for its
                    // next chunk.
                    client.ServerReadEvent.Set();

                    if (clientDone)
                    {
                        // BeginInvoke takes a single target, so each handler is started on its own.
                        if (MessageReceived != null)
                            foreach (MessageReceivedDelegate handler in MessageReceived.GetInvocationList())
                                handler.BeginInvoke(client, message.ToString(), null, null);
                        // The next message starts with an empty builder. The handlers have already
                        // been given their own copy of the text.
                        message = new StringBuilder(BUFFER_SIZE);
                    }
                }

                GC.KeepAlive(client.ClientAliveMutex);
                GC.KeepAlive(client.ClientWriteEvent);

                var lockTaken = false;
                try
                {
                    Monitor.Enter(_readThreads, ref lockTaken);
                    // After a normal exit, the reader removes its own entry from the table.
                    _readThreads.Remove(client.ClientIndex);
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(_readThreads);
                }
            }
        }

        /// <summary>
        /// Always throws: the server only receives.
        /// </summary>
        public void SendMessage(string message)
        {
            throw new NotImplementedException("Server writes are not yet supported!");
        }
    }
}
