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
            var pair = new Pair();
            pair.Editor.Send(0xDEAD, "go");
            Assert.True(Pair.WaitFor(() => pair.Commands.Length == 1));

            pair.Editor.Dispose();
            var gameDisposed = Task.Run(() => pair.Game.Dispose());
            Assert.Same(gameDisposed, await Task.WhenAny(gameDisposed, Task.Delay(5000)));
        }
    }
}
