/*
 * Drives a fresh game through scripted level plays and direct store calls, then checks what
 * ReplayStore holds in memory and again after Init reloads it from disk, including the slot cap
 * and recovery when the replay file holds only its header.
 */
using System.IO;
using Xunit;

namespace TabsLevelReplay.Tests
{
    public class SaveTests
    {
        [Fact]
        public void WinsAreSavedFirstAtOnceThenOnYesAndReadBack()
        {
            var host = Game.Fresh();
            // The first red win on a key is stored without a prompt.
            host.Play("level 1", "place Knight 0 0", "place Archer 2 0", "start", "win red");
            Assert.Single(ReplayStore.GetEntries("0:101"));
            host.Play("level 1", "place Knight 1 1", "start", "win red", "wait 0.5s", "click 保存这次", "wait 0.5s");
            Assert.Equal(2, ReplayStore.GetEntries("0:101").Count);
            // Declining here, and the blue win below, must both leave the count at two.
            host.Play("level 1", "place Knight 1 1", "start", "win red", "wait 0.5s", "click 不保存", "wait 0.5s");
            host.Play("level 1", "place Knight 1 1", "start", "win blue", "wait 1s");
            // After reloading from disk, entries[0] is still the first win.
            ReplayStore.Init();
            var entries = ReplayStore.GetEntries("0:101");
            Assert.Equal(2, entries.Count);
            Assert.Equal(new[] { "Knight", "Archer" }, entries[0].unitsTeam0.ConvertAll(u => u.unitName));
            Assert.Equal(2, entries[0].unitsTeam1.Count);
        }

        [Fact]
        public void StoreRestoresAnEmptiedFileFromBackupAndKeepsTheSlotLimit()
        {
            Game.Fresh();
            ReplayStore.MaxSlots = 2;
            // With a cap of two, three adds keep only t1 and t2, named from Lv 1.
            for (int i = 0; i < 3; i++)
                ReplayStore.AddEntry("k", "Lv", new ReplayEntryData { timeText = "t" + i, unitCountTeam0 = i });
            var entries = ReplayStore.GetEntries("k");
            Assert.Equal(new[] { "t1", "t2" }, entries.ConvertAll(e => e.timeText));
            Assert.Equal(new[] { "Lv 1", "Lv 2" }, entries.ConvertAll(e => e.name));

            string file = Path.Combine(ReplayStore.DirectoryPath, "replays.txt");
            // Leaves only the header line, so Init must fall back to the backup.
            File.WriteAllText(file, "#TABS_LEVELREPLAY\t3\n");
            ReplayStore.Init();
            Assert.Equal(2, ReplayStore.GetEntries("k").Count);
        }
    }
}
