using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UcDebuggerPipes;
using Xunit;

// Both ends of every test use this process's id, so only one pair may exist at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UcDebuggerPipes.Tests
{
    /// <summary>
    /// The editor's part: a VsEndPoint subclass that records what its handlers receive, and
    /// writes memory requests the way the editor's debugger does.
    /// </summary>
    internal class RecordingEditor : VsEndPoint
    {
        private readonly List<string> _events = new List<string>();

        public RecordingEditor() : base(Process.GetCurrentProcess().Id)
        {
        }

        public string[] Events
        {
            get { lock (_events) return _events.ToArray(); }
        }

        public void Clear()
        {
            lock (_events) _events.Clear();
        }

        private void Add(string e)
        {
            lock (_events) _events.Add(e);
        }

        public byte[] ReadGameMemory(long address, int size)
        {
            lock (PipeLock)
            {
                WriterToUc.Write(0xDEAB);
                WriterToUc.Write(address);
                WriterToUc.Write(size);
                return ReaderToUc.ReadBytes(ReaderToUc.ReadInt32());
            }
        }

        public bool WriteGameMemory(long address, byte[] data)
        {
            lock (PipeLock)
            {
                WriterToUc.Write(0xDEAC);
                WriterToUc.Write(address);
                WriterToUc.Write(data.Length);
                WriterToUc.Write(data);
                return ReaderToUc.ReadBoolean();
            }
        }

        public override void OnAddWatch(int id, WatchType type, int parentIndex, string objectName, string data) { Add(string.Join(" ", "watch", id, type, parentIndex, objectName, data)); }
        public override void OnScriptList(string[] scripts) { Add("scripts " + string.Join(",", scripts)); }
        public override void OnAddToLog(string line) { Add("log " + line); }
        public override void OnListenThreadTerminated() { Add("terminated"); }
        public override void OnGameEnded() { Add("gameended"); }
        public override void OnEditorLoadClass(string package, string className) { Add(string.Join(" ", "loadclass", package, className)); }
        public override void OnEditorGotoLine(int line) { Add("goto " + line); }
        public override void OnEditorGotoLine(string objectName) { Add("goto " + objectName); }
        public override void OnCallStackClear() { Add("stackclear"); }
        public override void OnCallStackAdd(int line, int position, string text, int codeSize, IntPtr codeAddress) { Add(string.Join(" ", "stack", line, position, text, codeSize, codeAddress.ToString("X"))); }
        public override void OnAddBreakpoint(int line, string classNameUppercase) { Add(string.Join(" ", "addbp", line, classNameUppercase)); }
        public override void OnRemoveBreakpoint(int line, string classNameUppercase) { Add(string.Join(" ", "removebp", line, classNameUppercase)); }
        public override void OnAddClassToHierarchy(string package, string baseClass, string derivedClass) { Add(string.Join(" ", "hierarchy", package, baseClass, derivedClass)); }
    }

    /// <summary>
    /// The game's part and the editor's, joined as the hosts join them and connected both ways.
    /// </summary>
    internal sealed class Pair : IDisposable
    {
        private readonly List<string> _commands = new List<string>();

        public readonly UcEndPoint Game = new UcEndPoint();

        public readonly RecordingEditor Editor = new RecordingEditor();

        /// <summary>
        /// Threads that the game's Callback ran on, one for each command.
        /// </summary>
        public readonly List<Thread> CallbackThreads = new List<Thread>();

        public Pair()
        {
            Game.Callback = OnCommand;
            Editor.StartListening();

            // The editor's Send throws until the game end is listening.
            Assert.True(WaitFor(() =>
            {
                try { Editor.Send(0xDEAD, "getlocals"); return true; }
                catch (IOException) { return false; }
            }));
            Assert.True(GameSendArrives(DebuggerCommands.CallStackClear, null, "stackclear"));
            Editor.Clear();
        }

        public string[] Commands
        {
            get { lock (_commands) return _commands.ToArray(); }
        }

        private uint OnCommand(int commandId, string commandText)
        {
            lock (_commands)
            {
                _commands.Add(commandText);
                CallbackThreads.Add(Thread.CurrentThread);
            }
            return 0;
        }

        /// <summary>
        /// Sends a string command and returns the watches that the editor received in reply.
        /// </summary>
        public string[] Pull(string command)
        {
            Editor.Clear();
            Editor.Send(0xDEAD, command);
            return Editor.Events;
        }

        /// <summary>
        /// The game's Send returns 0 without sending until the editor end is listening, so it is
        /// sent again until the editor has it.
        /// </summary>
        public bool GameSendArrives(DebuggerCommands command, string text, string expectedEvent)
        {
            return WaitFor(() =>
            {
                Game.Send((int)command, 0, 0, text, null);
                return WaitFor(() => Array.IndexOf(Editor.Events, expectedEvent) >= 0, 1000);
            });
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Game.Dispose();
            Editor.Dispose();
        }
    }
}
