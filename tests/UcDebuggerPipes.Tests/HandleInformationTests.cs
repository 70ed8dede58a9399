/*
 * Checks that GetTypeFromTypeToken maps object type names to HandleType values, and that an
 * unrecognised name or a null name gives HandleType.Unknown.
 */
using UcDebuggerPipes.SystemInfo;
using Xunit;

namespace UcDebuggerPipes.Tests
{
    public class HandleInformationTests
    {
        [Fact]
        public void TypeTokensMapToHandleTypes()
        {
            Assert.Equal(HandleType.File, HandleInformation.GetTypeFromTypeToken("File"));
            Assert.Equal(HandleType.Process, HandleInformation.GetTypeFromTypeToken("Process"));
            Assert.Equal(HandleType.Unknown, HandleInformation.GetTypeFromTypeToken("NoSuchType"));
            Assert.Equal(HandleType.Unknown, HandleInformation.GetTypeFromTypeToken(null));
        }
    }
}
