using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HuntMultiView.Tests
{
    // Points the per-user application data folder (XDG_CONFIG_HOME under Mono) at a fresh temporary
    // folder, so no test reads or writes the user's own files, and forgets what the stores cached.
    internal static class TestHome
    {
        public static string Folder { get; private set; }

        static TestHome()
        {
            Folder = Path.Combine(Path.GetTempPath(), "hmv-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public static string AppFolder { get { return JsonFile.Folder; } }

        public static void Reset()
        {
            foreach (string f in Directory.GetFiles(AppFolder)) File.Delete(f);
            foreach (string d in Directory.GetDirectories(AppFolder)) Directory.Delete(d, true);
            Forget(typeof(HuntStore), "_file");
            Forget(typeof(MapleStore), "_file");
            Forget(typeof(GlyphBook), "_votes");
        }

        static void Forget(Type t, string field)
        {
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
