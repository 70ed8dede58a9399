/*
 * Editor-side end of the debugger link for one game process, extended through its virtual On
 * hooks. The constructor serves a pipe named with Vs2Uc and the game's id, which the game's
 * listener joins; Send writes text or byte commands on it and, for watch queries, reads the reply
 * under the same lock. StartListening runs a thread that joins the game's Uc2Vs pipe, decodes each
 * command frame and hands it to Receive, writing a result back for AddWatch only. The server pipe
 * waits for a connection once, in the constructor, and is never recreated.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace UcDebuggerPipes
{
    /// <summary>
    /// Command ids on the wire, numbered by position from zero (ShowDllForm 0, AddWatch 7,
    /// GameEnded 22, ScriptList 23, Watches 24); both ends cast to and from these values, so their
    /// order must match on each side.
    /// </summary>
    public enum DebuggerCommands
    {
        ShowDllForm,

        EditorCommand,

        EditorLoadTextBuffer,

        AddClassToHierarchy,

        ClearHierarchy,

        BuildHierarchy,

        ClearWatch,

        AddWatch,

        SetCallback,

        AddBreakpoint,

        RemoveBreakpoint,

        EditorGotoLine,

        AddLineToLog,

        EditorLoadClass,

        CallStackClear,

        CallStackAdd,

        DebugWindowState,

        ClearAWatch,

        AddAWatch,

        LockList,

        UnlockList,

        SetCurrentObjectName,

        GameEnded,

        ScriptList,

        Watches,
    };

    public abstract class VsEndPoint : IDisposable
    {
        /// <summary>
        /// Guards each write-and-read exchange on the outgoing pipe; exposed to subclasses through
        /// PipeLock.
        /// </summary>
        private object _pipeLock;

        private NamedPipeServerStream _pipeToUc;

        private BinaryWriter _writerToUc;

        private BinaryReader _readerToUc;

        /// <summary>
        /// Pending connection wait; cleared once the game connects.
        /// </summary>
        private IAsyncResult _connection;

        private Thread _listenThread;

        /// <summary>
        /// Nonzero asks the listen thread to stop.
        /// </summary>
        private int _shutdownThread;

        /// <summary>
        /// Time of the stop request; CheckForShutdown gives reads 300 ms from this moment before
        /// cancelling them.
        /// </summary>
        private DateTime _shutdownRequestTime;

        private int _gamePid;

        /// <summary>
        /// Only starts waiting for the game; incoming commands are read only after StartListening
        /// is called.
        /// </summary>
        public VsEndPoint(int gameProcessId)
        {
            _pipeLock = new object();

            _gamePid = gameProcessId;

            var pipeToUcName = "WtDebuggerVs2Uc" + gameProcessId;

            _pipeToUc = new NamedPipeServerStream(pipeToUcName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, CreatePipeSecurity());
            _connection = _pipeToUc.BeginWaitForConnection(OnPipeToUcConnectionComplete, null);
        }

        private static PipeSecurity CreatePipeSecurity()
        {
            // Off Windows there are no pipe access rules: null gives the default security.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Subclasses that write through WriterToUc should hold this lock, so their frames do not
        /// interleave with those written by Send.
        /// </summary>
        protected object PipeLock
        {
            get { return _pipeLock; }
        }

        protected NamedPipeServerStream PipeToUc
        {
            get { return _pipeToUc; }
        }

        protected BinaryWriter WriterToUc
        {
            get { return _writerToUc; }
        }

        protected BinaryReader ReaderToUc
        {
            get { return _readerToUc; }
        }

        ~VsEndPoint()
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
        /// Closes the writer, reader and pipe, then stops the listener; overrides should call this
        /// to release them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    // The field is cleared first: closing a pipe that still waits for the game
                    // completes that wait, and OnPipeToUcConnectionComplete must then find no pipe.
                    var pipeToUc = _pipeToUc;
                    _pipeToUc = null;
                    try
                    {
                        if (_writerToUc != null) _writerToUc.Close();
                        if (_readerToUc != null) _readerToUc.Close();
                        if (pipeToUc != null) pipeToUc.Close();
                    }
                    catch (IOException)
                    {
                    }

                    _writerToUc = null;
                    _readerToUc = null;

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
        /// Creates the writer and reader only on a real connection; Send fails with Pipe Exception
        /// until then.
        /// </summary>
        private void OnPipeToUcConnectionComplete(IAsyncResult result)
        {
            if (result == null || _pipeToUc == null) return;
            if (result.IsCompleted)
            {
                _pipeToUc.EndWaitForConnection(result);
                if (_pipeToUc.IsConnected)
                {
                    _connection = null;

                    _writerToUc = new BinaryWriter(_pipeToUc);
                    _readerToUc = new BinaryReader(_pipeToUc);
                }
            }
        }

        /// <summary>
        /// The game side reads a string after the id only when the id is its text-command key, so
        /// this overload must carry that key. Watch query replies are read here while the lock is
        /// held, so no other exchange can take them; the method always returns 0.
        /// </summary>
        public uint Send(int commandId, string commandText)
        {
            if (_pipeToUc == null)
                throw new IOException("Pipe Exception");

            if (_writerToUc == null || !_pipeToUc.IsConnected)
                throw new IOException("Pipe Exception");

            int result = 0;
            try
            {
                lock (_pipeLock)
                {
                    // Send the command ID and the string length
                    _writerToUc.Write(commandId);
                    _writerToUc.Write(commandText);

                    // These are the queries the game answers with a watch list; any other text
                    // gets no reply.
                    if (commandText == "getlocals" ||
                        commandText == "getglobals" ||
                        commandText == "getuserwatches" ||
                        commandText.StartsWith("getwatch ") ||
                        commandText.StartsWith("getwatchchildren "))
                    {
                        // Watch data to return
                        byte request = ReaderToUc.ReadByte();
                        // A wrong tag leaves the stream out of step, so it is reported as an
                        // IOException.
                        if (request != (byte)DebuggerCommands.Watches)
                            throw new IOException("Unexpected data received from UnrealEngine.");

                        // Number of watches
                        int num = ReaderToUc.ReadInt32();
                        for (int i = 0; i < num; ++i)
                        {
                            int id = ReaderToUc.ReadInt32();
                            int parent = ReaderToUc.ReadInt32();
                            WatchType type = (WatchType)ReaderToUc.ReadByte();
                            string name = ReaderToUc.ReadString();
                            string data = ReaderToUc.ReadString();

                            // Each watch is passed to OnAddWatch on the calling thread, while the
                            // pipe lock is still held.
                            OnAddWatch(id, type, parent, name, data);
                        }
                    }
                }
            }
            catch (IOException)
            {
                throw;
            }

            return (uint)result;
        }

        /// <summary>
        /// Writes the id, a 32-bit length and the bytes; commandData must not be null. With
        /// waitForResult, the reply is read as a raw 32-bit value under the lock, so no other
        /// exchange can slip in before it arrives.
        /// </summary>
        public uint Send(int commandId, byte[] commandData, bool waitForResult)
        {
            if (_pipeToUc == null)
                throw new IOException("Pipe Exception");

            if (_writerToUc == null || !_pipeToUc.IsConnected)
                throw new IOException("Pipe Exception");

            int result = 0;
            try
            {
                lock (_pipeLock)
                {
                    // Send the command ID and the string length
                    _writerToUc.Write(commandId);
                    _writerToUc.Write(commandData.Length);
                    _writerToUc.Write(commandData);

                    if (waitForResult)
                    {
                        result = ReadInt32(_pipeToUc);
                    }
                }
            }
            catch (IOException)
            {
                throw;
            }

            return (uint)result;
        }

        /// <summary>
        /// Dispatches one decoded frame to its hook; commands that throw NotSupportedException
        /// escape NextMessage and end the listen thread. The returned value goes back to the game
        /// only for AddWatch, and this base always returns 0.
        /// </summary>
        protected virtual uint Receive(DebuggerCommands commandId, uint dword1, uint dword2, string string1, string string2)
        {
            switch (commandId)
            {
                case DebuggerCommands.ShowDllForm:
                    OnShow();
                    break;
                case DebuggerCommands.AddClassToHierarchy:
                    {
                        // Needs three dot-separated parts: "Pkg.Base.Derived" gives package Pkg,
                        // base Base and derived Derived; with the limit of three, "A.B.C.D" gives
                        // derived "C.D", and fewer parts throw IndexOutOfRangeException.
                        string[] vals = string1.Split(new[] { '.' }, 3);
                        OnAddClassToHierarchy(vals[0], vals[1], vals[2]);
                        break;
                    }
                case DebuggerCommands.ClearHierarchy:
                    OnClearHierarchy();
                    break;
                case DebuggerCommands.BuildHierarchy:
                    OnBuildHierarchy();
                    break;
                case DebuggerCommands.ClearWatch:
                    throw new NotSupportedException();
                case DebuggerCommands.AddWatch:
                    throw new NotSupportedException();
                case DebuggerCommands.SetCallback:
                    throw new NotSupportedException();
                case DebuggerCommands.AddBreakpoint:
                    OnAddBreakpoint((int)dword1, string1);
                    break;
                case DebuggerCommands.RemoveBreakpoint:
                    OnRemoveBreakpoint((int)dword1, string1);
                    break;
                case DebuggerCommands.EditorGotoLine:
                    // A non-empty name takes priority over the line number.
                    if (!string.IsNullOrEmpty(string1))
                        OnEditorGotoLine(string1);
                    else
                        OnEditorGotoLine((int)dword1);
                    break;
                case DebuggerCommands.AddLineToLog:
                    OnAddToLog(string1 + "\n");
                    break;
                case DebuggerCommands.EditorLoadClass:
                    // "Pkg.Cls" gives package Pkg and class Cls; a name without a dot throws
                    // IndexOutOfRangeException.
                    string[] strs = string1.Split(new[] { '.' }, 2);
                    OnEditorLoadClass(strs[0], strs[1]);
                    break;
                case DebuggerCommands.CallStackClear:
                    OnCallStackClear();
                    break;
                case DebuggerCommands.CallStackAdd:
                    int line = (int)dword1;
                    int position = (int)dword2;
                    string text = string1;
                    int codeSize = 0;
                    long codeAddress = 0;
                    // string2 is "size,address" with the address in hex and no prefix: "32,1A0"
                    // gives size 32 and address 0x1A0 (416). Any other part count, or either part
                    // failing to parse, leaves both at zero; "32,0x1A0" fails because
                    // AllowHexSpecifier rejects the prefix.
                    if (!string.IsNullOrEmpty(string2))
                    {
                        string[] size_addr_strs = string2.Split(new[] { ',' });
                        if (size_addr_strs.Length == 2)
                        {
                            if (!(int.TryParse(size_addr_strs[0], out codeSize) && long.TryParse(size_addr_strs[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out codeAddress)))
                            {
                                codeSize = 0;
                                codeAddress = 0;
                            }
                        }
                    }
                    OnCallStackAdd(line, position, text, codeSize, new IntPtr(codeAddress));
                    break;
                case DebuggerCommands.LockList:
                    throw new NotSupportedException();
                case DebuggerCommands.UnlockList:
                    throw new NotSupportedException();
                case DebuggerCommands.GameEnded:
                    OnGameEnded();
                    break;
                case DebuggerCommands.ScriptList:
                    // Empty entries are dropped, so "a.u;;b.u" yields two paths and an empty
                    // string yields none.
                    string[] files = string1.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    OnScriptList(files);
                    break;
                default:
                    throw new NotSupportedException();
            }

            return 0;
        }

        /// <summary>
        /// Called once per watch from Send, on the caller's thread, while the pipe lock is held.
        /// </summary>
        public virtual void OnAddWatch(int id, WatchType type, int parentIndex, string objectName, string data)
        {
            // stub
        }

        public virtual void OnScriptList(string[] scripts)
        {
            // stub
        }

        public virtual void OnAddToLog(string line)
        {
            Trace.WriteLine("UnrealEngine trace: " + line);
        }

        public virtual void OnShow()
        {
            // stub
        }

        /// <summary>
        /// Called from the listen thread's finally block after the thread ends for any reason;
        /// exceptions thrown here are swallowed.
        /// </summary>
        public virtual void OnListenThreadTerminated()
        {
            // stub
        }

        public virtual void OnGameEnded()
        {
            // stub
        }

        public virtual void OnEditorLoadClass(string package, string className)
        {
            // stub
        }

        public virtual void OnEditorGotoLine(int line)
        {
            // stub
        }

        public virtual void OnEditorGotoLine(string objectName)
        {
            // stub
        }

        public virtual void OnCallStackClear()
        {
            // stub
        }

        public virtual void OnCallStackAdd(int line, int position, string text, int codeSize, IntPtr codeAddress)
        {
            // stub
        }

        public virtual void OnAddBreakpoint(int line, string classNameUppercase)
        {
            // stub
        }

        public virtual void OnRemoveBreakpoint(int line, string classNameUppercase)
        {
            // stub
        }

        public virtual void OnClearHierarchy()
        {
            // stub
        }

        public virtual void OnAddClassToHierarchy(string package, string baseClass, string derivedClass)
        {
            // stub
        }

        public virtual void OnBuildHierarchy()
        {
            // stub
        }

        /// <summary>
        /// Throws InvalidOperationException if already listening; resets the stop flag before the
        /// thread starts.
        /// </summary>
        public void StartListening()
        {
            if (_listenThread != null)
                throw new InvalidOperationException();

            _shutdownThread = 0;
            _listenThread = new Thread(ListenThread);
            _listenThread.Start();
        }

        /// <summary>
        /// Stamps the request time before raising the flag, so CheckForShutdown never measures from
        /// an older request; Join is skipped on the listen thread itself, where it would never
        /// return.
        /// </summary>
        public void StopListening()
        {
            if (_listenThread != null)
            {
                _shutdownRequestTime = DateTime.Now;
                Interlocked.Increment(ref _shutdownThread);

                if (Thread.CurrentThread != _listenThread)
                {
                    _listenThread.Join();
                }
                _listenThread = null;
            }
        }

        /// <summary>
        /// Joins the game's outgoing pipe, retrying every 100 ms until stopped. Only connect
        /// timeouts loop; any other exception ends the thread, and OnListenThreadTerminated then
        /// runs.
        /// </summary>
        private void ListenThread()
        {
            try
            {
                var pipeToVsName = "WtDebuggerUc2Vs" + _gamePid;

                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeToVsName, PipeDirection.InOut))
                {
                    while (_shutdownThread == 0)
                    {
                        try
                        {
                            // This could time out, and try again until a client manages to connect
                            client.Connect(100);

                            // We need to read in a buffered manner
                            using (BinaryReader reader = new BinaryReader(client))
                            {
                                // Keep receiving messages while our shutdown thread hasn't been requested to do so
                                while (true)
                                {
                                    // Never returns normally; the loop ends only by an exception.
                                    NextMessage(reader);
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
            finally
            {
                try
                {
                    OnListenThreadTerminated();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads one frame in the layout UcEndPoint.InternalSend writes: a 32-bit id, two 32-bit
        /// values, then for each string a presence flag and, when set, the string; an absent string
        /// arrives as null.
        /// </summary>
        private void NextMessage(BinaryReader reader)
        {
            int command = ReadInt32(reader.BaseStream as PipeStream);

            uint dword1 = reader.ReadUInt32();
            uint dword2 = reader.ReadUInt32();

            string string1 = null;
            if (reader.ReadBoolean())
            {
                string1 = reader.ReadString();
            }

            string string2 = null;
            if (reader.ReadBoolean())
            {
                string2 = reader.ReadString();
            }

            uint result = Receive((DebuggerCommands)command, dword1, dword2, string1, string2);

            // Only AddWatch gets a reply: the 32-bit result from Receive.
            if (command == (int)DebuggerCommands.AddWatch)
            {
                WriteUInt32(reader.BaseStream as PipeStream, result);
            }
        }

        /// <summary>
        /// Polls every 250 ms so a stop request can cancel a read that is waiting for data.
        /// </summary>
        private int ReadInt32(PipeStream stream)
        {
            byte[] buffer = new byte[4];
            IAsyncResult result = stream.BeginRead(buffer, 0, 4, null, null);
            while (!result.AsyncWaitHandle.WaitOne(250, false))
            {
                CheckForShutdown();
            }
            // A read of no bytes is end of stream: the game end has gone.
            if (stream.EndRead(result) == 0)
                throw new EndOfStreamException();

            return BitConverter.ToInt32(buffer, 0);
        }

        /// <summary>
        /// Uses the same 250 ms polling as ReadInt32, so a stop request can cancel a write the game
        /// is not reading.
        /// </summary>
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
        /// Cancels only once more than 300 ms have passed since StopListening; with polls every 250
        /// ms, a read idle throughout ends at most about 550 ms after the request.
        /// </summary>
        private void CheckForShutdown()
        {
            if (_shutdownThread != 0 && DateTime.Now - _shutdownRequestTime > TimeSpan.FromMilliseconds(300))
                throw new OperationCanceledException();
        }

    }
}
