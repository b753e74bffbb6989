using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace AssemblySuite.Tests
{
    /// <summary>
    /// Points the user's profile at a new folder before any test runs, so the settings and logs
    /// the tests write stay out of the real one.
    /// </summary>
    internal static class TestHome
    {
        /// <summary>
        /// The folder of the user profiles; the current user's is "me".
        /// </summary>
        public static string Users { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            Users = Path.Combine(Directory.CreateTempSubdirectory("assemblysuite-tests").FullName, "home");
            // Off Windows, GetFolderPath gives "" for a folder that doesn't exist.
            Directory.CreateDirectory(Path.Combine(Users, "me", ".local", "share"));
            Directory.CreateDirectory(Path.Combine(Users, "me", ".config"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Users, "me"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    }
}
