using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UcDebuggerPipes;

namespace UcDebuggerPipes.Example
{
    /// <summary>
    /// The editor's part: its debugger subclasses VsEndPoint and handles what the game sends.
    /// </summary>
    internal class Editor : VsEndPoint
    {
        /// <summary>
        /// Released by each notification from the game, which arrives on the listen thread.
        /// </summary>
        public readonly SemaphoreSlim Arrived = new SemaphoreSlim(0);

        public Editor(int gameProcessId) : base(gameProcessId)
        {
        }

        private void Print(string format, params object[] args)
        {
            Console.WriteLine("editor: " + format, args);
        }

        public override void OnCallStackClear()
        {
            Print("call stack cleared");
            Arrived.Release();
        }

        public override void OnAddToLog(string line)
        {
            Print("log {0}", line.TrimEnd('\n'));
            Arrived.Release();
        }

        public override void OnCallStackAdd(int line, int position, string text, int codeSize, IntPtr codeAddress)
        {
            Print("call stack {0} line {1}, position {2}, code size {3} at 0x{4:X}", text, line, position, codeSize, codeAddress.ToInt64());
            Arrived.Release();
        }

        public override void OnGameEnded()
        {
            Print("game ended");
            Arrived.Release();
        }

        public override void OnAddWatch(int id, WatchType type, int parentIndex, string objectName, string data)
        {
            Print("watch {0} ({1}, parent {2}) {3} = {4}", id, type, parentIndex, objectName, data);
        }
    }

    /// <summary>
    /// Plays the game's part and the editor's in one process, so both pipe names end in its id.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var resumed = new ManualResetEventSlim();
            var game = new UcEndPoint();
            game.Callback = (commandId, commandText) =>
            {
                Console.WriteLine("game: command {0}", commandText);
                if (commandText == "go") resumed.Set();
                return 0;
            };

            var editor = new Editor(Process.GetCurrentProcess().Id);
            editor.StartListening();

            // The editor's Send throws until the game end is listening; "getlocals" is answered
            // with no watches.
            while (true)
            {
                try
                {
                    editor.Send(0xDEAD, "getlocals");
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
            }

            // The game's Send sends nothing until the editor end is listening.
            do
            {
                game.Send((int)DebuggerCommands.CallStackClear, 0, 0, null, null);
            }
            while (!editor.Arrived.Wait(1000));

            game.Send((int)DebuggerCommands.AddLineToLog, 0, 0, "Log: map loaded", null);
            editor.Arrived.Wait();
            game.Send((int)DebuggerCommands.CallStackAdd, 12, 4, "Engine.Actor.Tick", "120,1A2B");
            editor.Arrived.Wait();

            uint actor = game.Send((int)DebuggerCommands.AddWatch, (uint)WatchType.Local, unchecked((uint)-1), "Actor (Object)", "Pawn0");
            game.Send((int)DebuggerCommands.AddWatch, (uint)WatchType.Local, actor, "Health (int)", "100");

            editor.Send(0xDEAD, "getlocals");
            editor.Send(0xDEAD, "getwatchchildren " + actor);
            editor.Send(0xDEAD, "go");
            resumed.Wait();

            game.Send((int)DebuggerCommands.GameEnded, 0, 0, null, null);
            editor.Arrived.Wait();

            game.Dispose();
            editor.Dispose();
            return 0;
        }
    }
}
