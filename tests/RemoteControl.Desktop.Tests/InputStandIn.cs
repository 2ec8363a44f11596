using System;
using System.Runtime.InteropServices;
using Xunit;

namespace RemoteControl.Desktop.Tests
{
    /// <summary>
    /// Reads the record that the stand-in for user32 (stubs/win32.c) keeps of keys and pastes.
    /// Tests that act through it share one collection, since the stand-in is one per process.
    /// </summary>
    [CollectionDefinition(Name)]
    public class InputStandIn
    {
        public const string Name = "user32 stand-in";

        [DllImport("user32.dll", EntryPoint = "stub_record")]
        private static extern IntPtr StubRecord();

        [DllImport("user32.dll", EntryPoint = "stub_reset")]
        public static extern void Reset();

        public static string Record => Marshal.PtrToStringUTF8(StubRecord()) ?? "";
    }
}
