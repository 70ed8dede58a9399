/*
 * Fills the game's watch store through AddWatch notifications, then pulls each list from the
 * editor by query command. It also checks that AddWatch still returns ids while concurrent "go"
 * commands keep emptying the store.
 */
using System.Threading.Tasks;
using UcDebuggerPipes;
using Xunit;

namespace UcDebuggerPipes.Tests
{
    public class WatchTests
    {
        [Fact]
        public void EditorPullsTheGamesWatchesAndClearWatchEmptiesOneList()
        {
            using (var pair = new Pair())
            {
                // A parent of -1 marks a root watch, and Send returns the id that the game gave
                // the watch.
                uint local = AddWatch(pair, WatchType.Local, -1, "count (int)", "3");
                uint child = AddWatch(pair, WatchType.Local, (int)local, "inner", "4");
                uint global = AddWatch(pair, WatchType.Global, -1, "total", "5");
                uint user = AddWatch(pair, WatchType.User, -1, "mine", "6");

                Assert.Equal(new[] { "watch " + local + " Local -1 count (int) 3" }, pair.Pull("getlocals"));
                // Only the child appears here, and the root local appears only in getlocals, so
                // each query returns just its own level.
                Assert.Equal(new[] { "watch " + child + " Local " + local + " inner 4" }, pair.Pull("getwatchchildren " + local));
                Assert.Equal(new[] { "watch " + global + " Global -1 total 5" }, pair.Pull("getglobals"));
                Assert.Equal(new[] { "watch " + user + " User -1 mine 6" }, pair.Pull("getwatch " + user));
                // An id that was never assigned produces no watch in reply.
                Assert.Empty(pair.Pull("getwatch 999"));

                // dw1 selects which list to clear, so only the locals go and the global survives.
                pair.Game.Send((int)DebuggerCommands.ClearWatch, (uint)WatchType.Local, 0, null, null);
                Assert.Empty(pair.Pull("getlocals"));
                Assert.Equal(new[] { "watch " + global + " Global -1 total 5" }, pair.Pull("getglobals"));
            }
        }

        [Fact]
        public async Task WatchesAddedWhileTheEditorResumesAllGetIds()
        {
            using (var pair = new Pair())
            {
                var resuming = Task.Run(() => { for (int i = 0; i < 300; i++) pair.Editor.Send(0xDEAD, "go"); });
                var adding = Task.Run(() =>
                {
                    while (!resuming.IsCompleted)
                        if (AddWatch(pair, WatchType.Local, -1, "count", "3") == 0) return false;
                    return true;
                });
                Assert.Same(adding, await Task.WhenAny(adding, Task.Delay(10000)));
                Assert.True(adding.Result);
            }
        }

        private static uint AddWatch(Pair pair, WatchType type, int parent, string name, string data)
        {
            // The unchecked cast sends -1 as 0xFFFFFFFF, which the editor reports back as parent
            // -1.
            return pair.Game.Send((int)DebuggerCommands.AddWatch, (uint)type, unchecked((uint)parent), name, data);
        }
    }
}
