/*
 * Game-side end of a two-pipe debugger link keyed by this process's id. Outgoing commands go
 * through Send: watch bookkeeping stays in a local Watches cache, and everything else is written
 * to a server pipe named with Uc2Vs that the other side joins; that pipe is recreated after a game
 * end or a broken connection. Setting Callback starts a thread that joins the Vs2Uc pipe as a
 * client and reads text commands, watch queries and memory requests. Text commands reach the
 * callback either at once on that thread or, with async messaging, through a queue drained by
 * ProcessAsyncMessages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace UcDebuggerPipes
{
    /// <summary>
    /// Native-callable callback for text commands from the other side; the text is marshalled as a
    /// UTF-16 string, and the first argument is the key the command arrived with.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint OnCommandToUC(int commandId, [MarshalAs(UnmanagedType.LPWStr)] string commandText);

    /// <summary>
    /// Cdecl signature with the same parameters as Send, so native code can reach it through a
    /// function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint OnCommandToVS(int commandId, uint dword1, uint dword2, string string1, string string2);

    /// <summary>
    /// Handler for memory read requests; a null or empty result, or a throw, is answered with a
    /// length of zero.
    /// </summary>
    public delegate byte[] ReadMemory(IntPtr location, int size);

    /// <summary>
    /// Handler for memory write requests; its result goes back as one boolean, and a throw is sent
    /// as false.
    /// </summary>
    public delegate bool WriteMemory(IntPtr location, byte[] data);

    public class UcEndPoint : IDisposable
    {
        /// <summary>
        /// Leading key of a text command on the incoming pipe; it is also the id passed to the
        /// callback with every text command.
        /// </summary>
        private const int SanityKey = 0xDEAD;

        /// <summary>
        /// Leading keys of memory read and write requests; any other key reads nothing further.
        /// </summary>
        private const int ReadMemoryKey = 0xDEAB;

        private const int WriteMemoryKey = 0xDEAC;

        /// <summary>
        /// Serializes writes to the outgoing pipe so the fields of two commands never interleave.
        /// </summary>
        private object _pipeLock;

        private NamedPipeServerStream _pipeToVs;

        private BinaryWriter _writerToVs;

        /// <summary>
        /// Pending connection wait; null once a connection has completed, which Send uses to tell a
        /// broken connection from one still waiting.
        /// </summary>
        private IAsyncResult _connection;

        private OnCommandToUC _callback;

        private Thread _listenThread;

        /// <summary>
        /// Nonzero asks the listen thread to stop; raised with Interlocked and polled by
        /// CheckForShutdown.
        /// </summary>
        private int _shutdownThread;

        /// <summary>
        /// Set by the listen thread on a getscriptlist request; the next Send forwards the list
        /// before its own command.
        /// </summary>
        private bool _sendScriptList;

        /// <summary>
        /// Script paths from the last refresh; replaced as a whole array, never changed in place.
        /// </summary>
        private string[] _scripts;

        private Watches _watches;

        private bool _asyncMessaging;

        /// <summary>
        /// Set when ShowDllForm is sent; while set, incoming commands go straight to the callback
        /// instead of the queue, and a resuming command clears it.
        /// </summary>
        private bool _suspendAsyncMessaging;

        /// <summary>
        /// Text commands waiting for ProcessAsyncMessages, paired with the key they arrived with;
        /// the queue is also its own lock object.
        /// </summary>
        private Queue<KeyValuePair<int, string>> _messageQueue;

        public event EventHandler RequestDetach;

        /// <summary>
        /// Starts waiting for the other side at once, so a connection can be ready before the first
        /// Send.
        /// </summary>
        public UcEndPoint()
        {
            _pipeLock = new object();

            _scripts = new string[0];
            _watches = new Watches();

            StartReconnect();
        }

        public bool EnableAsyncMessaging
        {
            get { return _asyncMessaging; }
            set { _asyncMessaging = value; }
        }

        private bool SuspendAsyncMessaging
        {
            get { return _suspendAsyncMessaging; }
            set { _suspendAsyncMessaging = value; }
        }

        public OnCommandToUC Callback
        {
            get { return _callback; }
            set
            {
                // Abort out any waiting last time
                if (_callback != null)
                {
                    _callback(SanityKey, "go");
                }

                _callback = value;

                // Replacing one non-null callback with another while listening throws
                // InvalidOperationException, because StartListening finds the thread still set;
                // assign null in between.
                if (value != null)
                {
                    StartListening();
                }
                else
                {
                    StopListening();
                }
            }
        }

        public ReadMemory ReadMemory { get; set; }

        public WriteMemory WriteMemory { get; set; }

        ~UcEndPoint()
        {
            Dispose(false);
        }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the pipes and stops the listener; the finalizer path
        /// just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    // The field is cleared first: closing a pipe that still waits for the editor
                    // completes that wait, and OnPipeToVsConnectionComplete must then find no pipe.
                    var pipeToVs = _pipeToVs;
                    _pipeToVs = null;
                    try
                    {
                        if (_writerToVs != null) _writerToVs.Close();
                        if (pipeToVs != null)
                        {
                            pipeToVs.Close();
                            pipeToVs.Dispose();
                        }
                    }
                    catch (IOException)
                    {
                    }

                    _writerToVs = null;

                    try
                    {
                        StopListening();
                    }
                    catch (IOException)
                    {
                    }
                }

                Disposed = true;
            }
        }

        /// <summary>
        /// Creates the outgoing server pipe only when none exists; the name carries this process's
        /// id, which is how the other side finds it.
        /// </summary>
        private void StartReconnect()
        {
            if (_pipeToVs == null)
            {
                // A new connection starts with an empty queue, so messages not yet processed are
                // dropped. The queue is emptied, not replaced, so every lock is on the same object.
                if (_messageQueue == null) _messageQueue = new Queue<KeyValuePair<int, string>>();
                lock (_messageQueue) _messageQueue.Clear();
                var pipeToVsName = "WtDebuggerUc2Vs" + Process.GetCurrentProcess().Id;

                // One instance, byte mode, zero buffer sizes; the Asynchronous option is needed by
                // the BeginWaitForConnection call that follows and by the polled reads on this
                // pipe.
                _pipeToVs = new NamedPipeServerStream(pipeToVsName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, CreatePipeSecurity());
                // Returns at once; until OnPipeToVsConnectionComplete runs, the writer is null and
                // InternalSend fails with Pipe Exception.
                _connection = _pipeToVs.BeginWaitForConnection(OnPipeToVsConnectionComplete, null);
            }
        }

        /// <summary>
        /// Grants full control to the current user's account and adds no other entry.
        /// </summary>
        private static PipeSecurity CreatePipeSecurity()
        {
            // Off Windows there are no pipe access rules: null gives the default security.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the wait ends; the writer is created only after a real
        /// connection, so earlier sends fail rather than write to an unconnected pipe.
        /// </summary>
        private void OnPipeToVsConnectionComplete(IAsyncResult result)
        {
            if (result == null || _pipeToVs == null) return;
            if (result.IsCompleted)
            {
                _pipeToVs.EndWaitForConnection(result);
                if (_pipeToVs.IsConnected)
                {
                    _connection = null;

                    _writerToVs = new BinaryWriter(_pipeToVs);
                }
            }
        }

        /// <summary>
        /// Writes one command frame: a 32-bit id, two 32-bit values, then for each string a
        /// presence flag followed, when set, by a length-prefixed string; VsEndPoint.NextMessage
        /// reads the same layout.
        /// </summary>
        private uint InternalSend(int cmdId, uint dw1, uint dw2, string s1, string s2)
        {
            // After a game end or a dropped pipe this only starts a new wait, so this same call
            // still fails below; the first Send after GameEnded returns 0, and a later one goes
            // through once the other side has reconnected.
            if (_pipeToVs == null)
                StartReconnect();

            if (_writerToVs == null || !_pipeToVs.IsConnected)
                throw new IOException("Pipe Exception");

            int result = 0;
            // The lock covers both the write and the wait, so another sender cannot take an
            // AddWatch reply. Other commands wait for the editor to drain the pipe (on Windows
            // only).
            lock (_pipeLock)
            {
                // Send the command ID and the string length
                _writerToVs.Write(cmdId);
                _writerToVs.Write(dw1);
                _writerToVs.Write(dw2);

                _writerToVs.Write(s1 != null);
                if (s1 != null) _writerToVs.Write(s1);

                _writerToVs.Write(s2 != null);
                if (s2 != null) _writerToVs.Write(s2);

                // Wait for a response...
                if (cmdId == (int)DebuggerCommands.AddWatch)
                    result = ReadInt32(_pipeToVs);
                else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    _pipeToVs.WaitForPipeDrain();
            }

            // A game end closes the pipe after its frame is sent, so the next command starts a
            // fresh server pipe.
            if (cmdId == (int)DebuggerCommands.GameEnded)
            {
                // Clean up our resources
                _writerToVs = null;


                try
                {
                    if (_pipeToVs != null)
                    {
                        _pipeToVs.Close();
                        _pipeToVs.Dispose();
                        _pipeToVs = null;
                    }
                }
                catch (IOException)
                {
                }
            }

            return (uint)result;
        }

        /// <summary>
        /// Watch bookkeeping commands are answered from the local cache and never leave this
        /// process; ShowDllForm suspends async messaging and is then forwarded like any other
        /// command. Every failure returns 0, so callers cannot tell a failure from a zero result.
        /// </summary>
        public uint Send(int cmdId, uint dw1, uint dw2, string s1, string s2)
        {
            try
            {
                switch ((DebuggerCommands)cmdId)
                {
                    case DebuggerCommands.AddWatch:
                        {
                            // Returns the id the cache assigns.
                            int id = _watches.AddWatch((WatchType)dw1, (int)dw2, s1, s2);
                            return (uint)id;
                        }
                    case DebuggerCommands.ClearWatch:
                        _watches.ClearWatches((WatchType)dw1);
                        return 0;
                    case DebuggerCommands.LockList:
                        _watches.LockList((WatchType)dw1);
                        return 0;
                    case DebuggerCommands.UnlockList:
                        _watches.UnlockList((WatchType)dw1);
                        return 0;
                    case DebuggerCommands.ShowDllForm:
                        SuspendAsyncMessaging = true;
                        break;
                }

                // A pending script list goes ahead of the next outgoing command, since only this
                // path writes to the outgoing pipe; a pipe failure re-arms the flag so a later
                // Send retries.
                if (_sendScriptList)
                {
                    _sendScriptList = false;

                    try
                    {
                        InternalSend((int)DebuggerCommands.ScriptList, 0, 0, string.Join(";", _scripts), null);
                    }
                    catch (IOException e)
                    {
                        // Pipe failures are recognized by InternalSend's message or by a
                        // PipeException type name; any other IOException goes on to the outer
                        // handler.
                        if (e.Message.StartsWith("Pipe Exception") ||
                            e.GetType().Name == "PipeException")
                        {
                            _sendScriptList = true;
                        }
                        else
                            throw;
                    }
                }

                try
                {
                    return InternalSend(cmdId, dw1, dw2, s1, s2);
                }
                catch (IOException e)
                {
                    if (e.Message.StartsWith("Pipe Exception") ||
                        e.GetType().Name == "PipeException")
                    {
                        return 0;
                    }
                    else
                        throw;
                }
            }
            catch (IOException)
            {
                // A pipe that had connected but is now disconnected is dropped, so the next
                // InternalSend starts a new wait; a pipe still waiting for its first connection is
                // kept.
                if (_pipeToVs != null && _connection == null)
                {
                    if (!_pipeToVs.IsConnected)
                    {
                        _pipeToVs.Close();
                        _pipeToVs.Dispose();
                        _pipeToVs = null;
                    }
                }

                return 0;
            }
            catch (NullReferenceException)
            {
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if a listener is already running; the stop flag is
        /// reset first so the new thread does not stop at once.
        /// </summary>
        private void StartListening()
        {
            if (_listenThread != null)
                throw new InvalidOperationException();

            _shutdownThread = 0;
            _listenThread = new Thread(ListenThread);
            _listenThread.Start();
        }

        /// <summary>
        /// Raises the stop flag and waits for the thread, except when called on the listen thread
        /// itself, where Join would never return.
        /// </summary>
        private void StopListening()
        {
            if (_listenThread != null)
            {
                Interlocked.Increment(ref _shutdownThread);

                if (Thread.CurrentThread != _listenThread)
                {
                    // Ok to block
                    _listenThread.Join();
                }
                _listenThread = null;
            }
        }

        /// <summary>
        /// Runs queued commands on the caller's thread, oldest first, until the queue is empty; the
        /// lock is held only to dequeue, so the listen thread can keep adding while the callback
        /// runs. Needs a non-null callback whenever the queue is not empty.
        /// </summary>
        public void ProcessAsyncMessages()
        {
            var pair = new KeyValuePair<int, string>();
            while (true)
            {
                lock (_messageQueue)
                {
                    if (_messageQueue.Count == 0) break;

                    pair = _messageQueue.Dequeue();
                }

                int id = pair.Key;
                string message = pair.Value;
                // Same preprocessing as the direct path in NextMessage: stopdebugging raises
                // RequestDetach before the callback sees it.
                if (message == "stopdebugging")
                {
                    OnRequestDetach(EventArgs.Empty);
                }
                else if (message.StartsWith("addwatch "))
                {
                    // Delete any existing watches, they're invalid now
                    _callback(id, "clearwatch");
                }
                else if (message.StartsWith("changestack ") || message.StartsWith("setdatavalue "))
                {
                    // Delete any old data, since it was "before"
                    _watches.ClearWatches();
                }

                Trace.WriteLine("UcEndPoint: Sending command to callback!");

                _callback(id, message);
            }
        }

        /// <summary>
        /// Joins, as a client, the pipe VsEndPoint serves for this process id, retrying every 250
        /// ms until it connects or a stop is requested. Only a connect timeout loops; any other
        /// exception, such as end of stream, a cancelled read or a malformed message, ends the
        /// thread.
        /// </summary>
        private void ListenThread()
        {
            try
            {
                var pipeToUcName = "WtDebuggerVs2Uc" + Process.GetCurrentProcess().Id;

                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeToUcName, PipeDirection.InOut))
                {
                    while (_shutdownThread == 0)
                    {
                        try
                        {
                            // This could time out, and try again until a client manages to connect
                            client.Connect(250);

                            // We need to read in a buffered manner
                            using (BinaryReader reader = new BinaryReader(client))
                            using (BinaryWriter writer = new BinaryWriter(client))
                            {
                                // Keep receiving messages while our shutdown thread hasn't been requested to do so
                                while (true)
                                {
                                    // Never returns normally; the loop ends only by an exception.
                                    NextMessage(reader, writer);
                                }
                            }
                        }
                        catch (TimeoutException)
                        {
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads one message and chooses by its leading key between a text command, a memory read
        /// and a memory write. Watch queries and script-list requests are answered here on the
        /// listen thread without the callback.
        /// </summary>
        private void NextMessage(BinaryReader reader, BinaryWriter writer)
        {
            // Always sanity checking
            int commandId = ReadInt32(reader.BaseStream as PipeStream);
            if (commandId == SanityKey)
            {
                string str = reader.ReadString();
                Trace.WriteLine("UcEndPoint: Received command '" + str + "'");

                // The list is not written here; it travels on the outgoing pipe with the next
                // Send.
                if (str == "getscriptlist")
                {
                    RefreshScriptList();
                    _sendScriptList = true;
                    return;
                }

                if (str == "getlocals")
                {
                    WatchData[] locals = _watches.Locals.ToArray();
                    SendWatches(locals, writer);
                    return;
                }

                if (str == "getglobals")
                {
                    WatchData[] globals = _watches.Globals.ToArray();
                    SendWatches(globals, writer);
                    return;
                }

                if (str == "getuserwatches")
                {
                    WatchData[] userWatches = _watches.UserWatches.ToArray();
                    SendWatches(userWatches, writer);
                    return;
                }

                // An unknown id gets an empty reply, so the requester's read of the count still
                // completes; a non-numeric id makes int.Parse throw, which ends the listen thread.
                if (str.StartsWith("getwatch "))
                {
                    int id = int.Parse(str.Substring("getwatch ".Length));
                    var watch = _watches.GetWatch(id);
                    if (watch == null)
                    {
                        SendWatches(new WatchData[0], writer);
                    }
                    else
                    {
                        WatchData[] send = new[] { watch.Value };
                        SendWatches(send, writer);
                    }
                    return;
                }

                if (str.StartsWith("getwatchchildren "))
                {
                    int id = int.Parse(str.Substring("getwatchchildren ".Length));
                    WatchData[] children = _watches.GetWatchChildren(id).ToArray();
                    SendWatches(children, writer);
                    return;
                }

                // Text commands other than queries need a callback; without one they are read and
                // dropped.
                if (_callback != null)
                {
                    // Need to prepare for resuming async messaging again
                    bool resume = false;
                    // Every resuming command clears the cached watches and, on the direct path,
                    // ends the suspension set by ShowDllForm.
                    switch (str)
                    {
                        case "stopdebugging":
                            resume = true;
                            _watches.ClearWatches();
                            break;
                        case "go":
                        case "stepover":
                        case "stepinto":
                        case "stepoutof":
                            resume = true;
                            _watches.ClearWatches();
                            break;
                    }

                    // Queued commands wait for ProcessAsyncMessages; otherwise the callback runs
                    // now, on the listen thread.
                    if (EnableAsyncMessaging && !SuspendAsyncMessaging)
                    {
                        lock (_messageQueue)
                        {
                            _messageQueue.Enqueue(new KeyValuePair<int, string>(commandId, str));
                        }
                    }
                    else
                    {
                        // For example, "addwatch x" first reaches the callback as "clearwatch" and
                        // then as itself, both carrying the text-command key as id.
                        if (str.StartsWith("addwatch "))
                        {
                            // Delete any existing watches, they're invalid now
                            _callback(commandId, "clearwatch");
                        }
                        else if (str.StartsWith("changestack ") || str.StartsWith("setdatavalue "))
                        {
                            // Delete any old data, since it was "before"
                            _watches.ClearWatches();
                        }

                        Trace.WriteLine("UcEndPoint: Sending command to callback!");

                        if (str == "stopdebugging") OnRequestDetach(EventArgs.Empty);

                        _callback(commandId, str);
                        if (resume) SuspendAsyncMessaging = false;
                    }
                }
            }
            else if (commandId == ReadMemoryKey)
            {
                // Request layout: a 64-bit address, then a 32-bit size.
                long location = reader.ReadInt64();
                int size = reader.ReadInt32();

                // With no ReadMemory handler, no reply is written.
                if (ReadMemory != null)
                {
                    byte[] data = null;
                    try
                    {
                        data = ReadMemory(new IntPtr(location), size);
                    }
                    catch { data = new byte[0]; }

                    // The reply is a 32-bit length followed by that many bytes: a 16-byte read
                    // sends 16 and then the 16 bytes, while a null result, an empty result or a
                    // throw sends just 0.
                    if (data != null && data.Length > 0)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                    else
                        writer.Write(0);
                }
            }
            else if (commandId == WriteMemoryKey)
            {
                long location = reader.ReadInt64();
                int size = reader.ReadInt32();
                // The payload is read even with no handler, so the next message starts at the
                // right place in the stream.
                byte[] data = reader.ReadBytes(size);

                if (WriteMemory != null)
                {
                    try
                    {
                        bool result = WriteMemory(new IntPtr(location), data);
                        writer.Write(result);
                    }
                    catch { writer.Write(false); }
                }
            }
        }

        /// <summary>
        /// Reply layout read back by VsEndPoint.Send: the Watches tag as one byte, a 32-bit count,
        /// then for each watch its id, parent, type as one byte, name and data, with the strings
        /// length-prefixed.
        /// </summary>
        private void SendWatches(WatchData[] watches, BinaryWriter writer)
        {
            writer.Write((byte)DebuggerCommands.Watches);
            writer.Write(watches.Length);

            for (int i = 0; i < watches.Length; ++i)
            {
                writer.Write(watches[i]._id);
                writer.Write(watches[i]._parent);
                writer.Write((byte)watches[i]._type);
                writer.Write(watches[i]._name);
                writer.Write(watches[i]._data);
            }
        }

        /// <summary>
        /// Polls every 250 ms so a stop request can end a read that would otherwise wait for data
        /// indefinitely.
        /// </summary>
        private int ReadInt32(PipeStream stream)
        {
            byte[] buffer = new byte[4];
            IAsyncResult result = stream.BeginRead(buffer, 0, 4, null, null);
            while (!result.AsyncWaitHandle.WaitOne(250, false))
            {
                CheckForShutdown();
            }
            // A read of no bytes is end of stream: the editor end has gone.
            if (stream.EndRead(result) == 0)
                throw new EndOfStreamException();

            return BitConverter.ToInt32(buffer, 0);
        }

        private void WriteUInt32(PipeStream stream, uint value)
        {
            byte[] buffer = BitConverter.GetBytes(value);
            IAsyncResult result = stream.BeginWrite(buffer, 0, 4, null, null);
            while (!result.AsyncWaitHandle.WaitOne(250, false))
            {
                CheckForShutdown();
            }
            stream.EndWrite(result);
        }

        /// <summary>
        /// The exception leaves NextMessage and ends ListenThread through its catch-all; here it
        /// fires on the first poll after the request.
        /// </summary>
        private void CheckForShutdown()
        {
            // Throws -- don't catch
            if (_shutdownThread != 0)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Collects the paths of .u files this process has open, by walking its File handles and
        /// turning each handle name into a file-system path. Handles that fail to resolve, or that
        /// name no existing file, are skipped; the extension check ignores case.
        /// </summary>
        private void RefreshScriptList()
        {
            List<string> files = new List<string>();

            int pid = SystemInfo.UnsafeNativeMethods.GetCurrentProcessId();
            SystemInfo.HandleInformation hi = new SystemInfo.HandleInformation(pid, true, "File");

            foreach (SystemInfo.HandleInformation.SYSTEM_HANDLE hInfo in hi.HandleInfo)
            {
                try
                {
                    string file = SystemInfo.HandleInformation.GetName(hInfo.Handle, pid);
                    if (file != null)
                    {
                        file = SystemInfo.SystemInfoUtilities.GetFsFileName(file);
                        if (file != null && File.Exists(file) && Path.GetExtension(file).ToLowerInvariant() == ".u")
                        {
                            files.Add(file);
                        }
                    }
                }
                catch { }
            }

            // The new array replaces the old in one assignment, so Send sees either the whole old
            // list or the whole new one.
            _scripts = files.ToArray();
        }

        /// <summary>
        /// The handler is copied first, so an unsubscribe between the check and the call cannot
        /// leave it null.
        /// </summary>
        protected virtual void OnRequestDetach(EventArgs e)
        {
            var handler = RequestDetach;
            if (handler != null) handler(this, e);
        }
    }
}
