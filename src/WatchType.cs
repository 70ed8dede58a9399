/*
 * Watch list kinds, sent as one byte: Local 0, Global 1, User 2.
 */
namespace UcDebuggerPipes
{
    public enum WatchType
    {
        Local,
        Global,
        User,
    }
}
