/*
 * Sends one game notification of each kind and compares, in order, the records that the editor's
 * overridden handlers made from the parsed arguments.
 */
using System;
using UcDebuggerPipes;
using Xunit;

namespace UcDebuggerPipes.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void GameNotificationsReachTheEditorsHandlersParsed()
        {
            using (var pair = new Pair())
            {
                Send(pair, DebuggerCommands.AddLineToLog, 0, 0, "hello", null);
                Send(pair, DebuggerCommands.CallStackAdd, 3, 4, "Pkg.Cls.Func", "120,1A2B");
                // "zz" is not hex, so the whole second string parses as zeros: the code size
                // becomes 0, not 12, and the address becomes 0.
                Send(pair, DebuggerCommands.CallStackAdd, 5, 6, "Pkg.Cls.Other", "12,zz");
                // The text is split at its first dot into package and class, so "Pkg.Cls.Inner"
                // becomes "Pkg" and "Cls.Inner".
                Send(pair, DebuggerCommands.EditorLoadClass, 0, 0, "Pkg.Cls.Inner", null);
                Send(pair, DebuggerCommands.AddClassToHierarchy, 0, 0, "Pkg.Base.Derived.X", null);
                Send(pair, DebuggerCommands.EditorGotoLine, 7, 0, "Pkg.Cls", null);
                // With a null string, the line-number overload of OnEditorGotoLine receives dw1,
                // which is 42.
                Send(pair, DebuggerCommands.EditorGotoLine, 42, 0, null, null);
                Send(pair, DebuggerCommands.AddBreakpoint, 10, 0, "PKG.CLS", null);
                Send(pair, DebuggerCommands.RemoveBreakpoint, 10, 0, "PKG.CLS", null);
                // The list is split on semicolons and empty entries are dropped, so "a.u;;b.u;"
                // gives two scripts.
                Send(pair, DebuggerCommands.ScriptList, 0, 0, "a.u;;b.u;", null);

                var expected = new[]
                {
                    "log hello\n",
                    "stack 3 4 Pkg.Cls.Func 120 1A2B",
                    "stack 5 6 Pkg.Cls.Other 0 0",
                    "loadclass Pkg Cls.Inner",
                    "hierarchy Pkg Base Derived.X",
                    "goto Pkg.Cls",
                    "goto 42",
                    "addbp 10 PKG.CLS",
                    "removebp 10 PKG.CLS",
                    "scripts a.u,b.u",
                };
                // The result of WaitFor is not asserted, because the Equal check below also fails
                // if too few events arrived.
                Pair.WaitFor(() => pair.Editor.Events.Length >= expected.Length);
                Assert.Equal(expected, pair.Editor.Events);
            }
        }

        private static void Send(Pair pair, DebuggerCommands command, uint dw1, uint dw2, string s1, string s2)
        {
            pair.Game.Send((int)command, dw1, dw2, s1, s2);
        }
    }
}
