using System;
using System.IO;
using TaldaNo.Connector.Core.Library;
using Xunit;

// The library keeps its settings and caches in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// Points Mono's registry at a folder of the test run (never /etc/mono/registry) and resets settings between tests.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object s_lock = new object();
        private static bool s_initialized;

        public static void Init()
        {
            lock (s_lock)
            {
                if (!s_initialized)
                {
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                    {
                        var path = Path.Combine(Path.GetTempPath(), "taldano-tests-registry-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(path);
                        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
                    }
                    s_initialized = true;
                }
            }
        }

        /// <summary>
        /// Delete every setting value so that each test starts from the defaults.
        /// </summary>
        public static void ClearSettings()
        {
            Init();
            foreach (var line in Settings.DumpAllSetttings().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Settings.SetString(line.Substring(0, line.IndexOf('=')), null);
            }

            // health events go to a closed loopback port unless a test starts a core service
            Settings.CoreUrl = "http://127.0.0.1:9/";
        }
    }
}
