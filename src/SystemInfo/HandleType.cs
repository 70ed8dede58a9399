/*
 * Names object kinds by 16-bit code, each member's value being its position counting from zero, so
 * Process is 5 and File is 26; removing any Unknown member would shift every later value.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace UcDebuggerPipes.SystemInfo
{
    internal enum HandleType : short
    {
        Unknown,
        Type,
        Directory,
        SymbolicLink,
        Token,
        Process,
        Thread,
        Unknown7,
        Event,
        EventPair,
        Mutant,
        Unknown11,
        Semaphore,
        Timer,
        Profile,
        WindowStation,
        Desktop,
        Section,
        Key,
        Port,
        WaitablePort,
        Unknown21,
        Unknown22,
        Unknown23,
        Unknown24,
        IoCompletion,
        File
    }
}
