using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace RemoteControl.Desktop.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Points the application-data folder, and with it the settings and log files, at a
        /// temporary folder before any test runs, so that no test touches the real user's.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", CreateTemporaryFolder());
        }

        internal static string CreateTemporaryFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "RemoteControl.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
