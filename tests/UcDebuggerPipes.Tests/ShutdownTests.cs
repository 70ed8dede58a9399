/*
 * Checks that the game end's Dispose returns once the editor end has gone, and that after
 * GameEnded the game end waits on a new pipe, dropping what it sends before the editor listens
 * again.
 */
using System.Threading.Tasks;
using UcDebuggerPipes;
using Xunit;

namespace UcDebuggerPipes.Tests
{
    public class ShutdownTests
    {
        [Fact]
        public async Task GameEndShutsDownAfterTheEditorEndGoes()
        {
            // No using block, because the two ends are disposed one at a time below, editor first.
            var pair = new Pair();
            pair.Editor.Send(0xDEAD, "go");
            Assert.True(Pair.WaitFor(() => pair.Commands.Length == 1));

            pair.Editor.Dispose();
            var gameDisposed = Task.Run(() => pair.Game.Dispose());
            // Dispose runs on a separate task and races a 5 s delay, so a Dispose that hangs fails
            // the test instead of blocking it.
            Assert.Same(gameDisposed, await Task.WhenAny(gameDisposed, Task.Delay(5000)));
        }

        [Fact]
        public void AfterGameEndedTheGameWaitsOnANewPipe()
        {
            using (var pair = new Pair())
            {
                pair.Game.Send((int)DebuggerCommands.GameEnded, 0, 0, null, null);
                Assert.True(Pair.WaitFor(() => pair.Editor.Events.Length == 2));
                Assert.Equal(new[] { "gameended", "terminated" }, pair.Editor.Events);

                // This send comes before the editor listens again, and the final assertion
                // confirms it is never delivered.
                pair.Game.Send((int)DebuggerCommands.AddLineToLog, 0, 0, "lost", null);
                pair.Editor.StopListening();
                pair.Editor.StartListening();
                Assert.True(pair.GameSendArrives(DebuggerCommands.AddLineToLog, "again", "log again\n"));
                Assert.DoesNotContain("log lost\n", pair.Editor.Events);
            }
        }
    }
}
