/*
 * Each test builds a Pair, sends string commands from the editor end with id 0xDEAD, and then
 * checks what the game's Callback recorded, which watches a later query returns, or what the
 * game's memory delegates produced. Setting EnableAsyncMessaging makes Callback wait until
 * ProcessAsyncMessages is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UcDebuggerPipes;
using Xunit;

namespace UcDebuggerPipes.Tests
{
    public class CommandTests
    {
        [Fact]
        public void EditorCommandsReachTheGamesCallback()
        {
            using (var pair = new Pair())
            {
                bool detached = false;
                pair.Game.RequestDetach += (sender, e) => detached = true;

                pair.Editor.Send(0xDEAD, "addwatch X");
                pair.Editor.Send(0xDEAD, "stopdebugging");

                // Two commands are sent but three are recorded, because a "clearwatch" reaches
                // Callback ahead of "addwatch X". The "getlocals" that Pair sends during setup
                // never appears.
                Assert.True(Pair.WaitFor(() => pair.Commands.Length == 3));
                Assert.Equal(new[] { "clearwatch", "addwatch X", "stopdebugging" }, pair.Commands);
                // The flag is set on the thread that runs Callback, so it is read only after
                // WaitFor has seen all three commands.
                Assert.True(detached);
            }
        }

        [Fact]
        public void ResumingOrChangingTheStackEmptiesTheWatchStore()
        {
            using (var pair = new Pair())
            {
                foreach (var command in new[] { "go", "stepover", "stepinto", "stepoutof", "changestack 1" })
                {
                    // Adds a root local watch before each command, so an empty reply shows that
                    // this command emptied the store, not an earlier one.
                    pair.Game.Send((int)DebuggerCommands.AddWatch, (uint)WatchType.Local, unchecked((uint)-1), "x", "1");
                    pair.Editor.Send(0xDEAD, command);
                    Assert.Empty(pair.Pull("getlocals"));
                }
            }
        }

        [Fact]
        public void AsyncCommandsWaitForProcessAsyncMessages()
        {
            using (var pair = new Pair())
            {
                bool detached = false;
                pair.Game.RequestDetach += (sender, e) => detached = true;
                pair.Game.EnableAsyncMessaging = true;

                pair.Editor.Send(0xDEAD, "addwatch X");
                pair.Editor.Send(0xDEAD, "stopdebugging");
                // The game answers a query only after the commands sent before it.
                pair.Pull("getlocals");
                // The getlocals answer has already come back, yet nothing reached Callback, so the
                // earlier commands must be held in a queue.
                Assert.Empty(pair.Commands);
                Assert.False(detached);

                pair.Game.ProcessAsyncMessages();
                Assert.Equal(new[] { "clearwatch", "addwatch X", "stopdebugging" }, pair.Commands);
                Assert.True(detached);
                // Each queued callback ran inside ProcessAsyncMessages on the test thread and not
                // on the pipe thread.
                Assert.All(pair.CallbackThreads, thread => Assert.Same(Thread.CurrentThread, thread));
            }
        }

        [Fact]
        public void ShowDllFormSuspendsAsyncMessagingUntilGo()
        {
            using (var pair = new Pair())
            {
                pair.Game.EnableAsyncMessaging = true;
                pair.Game.Send((int)DebuggerCommands.ShowDllForm, 0, 0, null, null);

                pair.Editor.Send(0xDEAD, "changestack 1");
                pair.Editor.Send(0xDEAD, "go");
                pair.Editor.Send(0xDEAD, "stepover");
                pair.Pull("getlocals");
                // After ShowDllForm, commands run at once through "go": "changestack 1" and "go"
                // reach Callback immediately, while "stepover", sent after "go", is queued again.
                Assert.Equal(new[] { "changestack 1", "go" }, pair.Commands);

                pair.Game.ProcessAsyncMessages();
                Assert.Equal(new[] { "changestack 1", "go", "stepover" }, pair.Commands);
            }
        }

        [Fact]
        public void MemoryRequestsGetTheGamesAnswers()
        {
            using (var pair = new Pair())
            {
                var asked = new List<string>();
                // The location arrives as an IntPtr, so 0x1A2B formats as "1A2B", and the size
                // arrives as 3.
                pair.Game.ReadMemory = (location, size) => { asked.Add(location.ToString("X") + " " + size); return new byte[] { 1, 2, 3 }; };
                Assert.Equal(new byte[] { 1, 2, 3 }, pair.Editor.ReadGameMemory(0x1A2B, 3));
                Assert.Equal(new[] { "1A2B 3" }, asked);

                pair.Game.ReadMemory = (location, size) => { throw new InvalidOperationException(); };
                // ReadGameMemory reads a length and then that many bytes, so an empty array means
                // the game replied with length 0 when the delegate threw. A null result below gets
                // the same reply.
                Assert.Empty(pair.Editor.ReadGameMemory(0x1A2B, 3));
                pair.Game.ReadMemory = (location, size) => null;
                Assert.Empty(pair.Editor.ReadGameMemory(0x1A2B, 3));

                byte[] written = null;
                // The delegate returns true only for address 0x1A2B, so the write to 0x10 below
                // yields false even though the delegate ran.
                pair.Game.WriteMemory = (location, data) => { written = data; return location == new IntPtr(0x1A2B); };
                Assert.True(pair.Editor.WriteGameMemory(0x1A2B, new byte[] { 4, 5 }));
                Assert.Equal(new byte[] { 4, 5 }, written);
                Assert.False(pair.Editor.WriteGameMemory(0x10, new byte[] { 6 }));

                pair.Game.WriteMemory = (location, data) => { throw new InvalidOperationException(); };
                Assert.False(pair.Editor.WriteGameMemory(0x1A2B, new byte[] { 7 }));
            }
        }
    }
}
