using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalnenia.Tests
{
    /// <summary>
    /// Keeps each test's state apart: a fresh data folder, and the per-process StateContainer
    /// forgotten by reflection so that the next use loads it again.
    /// </summary>
    static class TestState
    {
        public static string Reset(string profileName = "TestProfile")
        {
            string home = Path.Combine(Path.GetTempPath(), "zalnenia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            SetStatic(typeof(StateContainer), "_current", null);
            SetStatic(typeof(StateContainer), "_profileName", null);
            StateContainer.SetProfileName(profileName);
            return home;
        }

        /// <summary>
        /// Stores the seeded account as a login would, with the given changes, so that the next
        /// start logs in by itself.
        /// </summary>
        public static StateContainer StoreAccount(Action<StateContainer> change = null)
        {
            Reset("Outlook");
            StateContainer state = StateContainer.Instance;
            state.Username = "demo@example.com";
            state.ApiKey = "demo-password";
            state.UserId = 1;
            if (change != null)
            {
                change(state);
            }
            state.Save();
            return state;
        }

        /// <summary>Drops the loaded state so that the next StateContainer.Instance reads the file.</summary>
        public static void Forget()
        {
            SetStatic(typeof(StateContainer), "_current", null);
        }

        public static string StateFile()
        {
            return Path.Combine(Utilities.GetZalneniaPath(), Utilities.EscapeFilename(StateContainer.GetProfileName()), "state.json");
        }

        public static void SetStatic(Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }
    }
}
