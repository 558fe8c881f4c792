using System.IO;
using TabsLevelReplay.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TabsLevelReplay.Tests
{
    /// <summary>One example host for all tests (the plug-in patches the game once, as in one game run); each test starts with no saved formations.</summary>
    static class Game
    {
        static Host _host;

        public static Host Fresh()
        {
            if (_host == null)
            {
                string dir = Path.Combine(Path.GetTempPath(), "tlr-tests-" + System.Guid.NewGuid().ToString("N"));
                _host = new Host(dir, Path.Combine(dir, "config"), "zh");
            }
            string store = Path.Combine(_host.DataDir, "TABS_LevelReplays");
            if (Directory.Exists(store)) Directory.Delete(store, true);
            ReplayStore.MaxSlots = 10;
            ReplayStore.Init();
            _host.Do("menu");
            return _host;
        }

        public static void Play(this Host host, params string[] actions)
        {
            foreach (string a in actions) host.Do(a);
        }
    }
}
