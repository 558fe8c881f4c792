/*
 * Drives the example host through menu clicks, keys and battle commands, then checks what the
 * replay plug-in draws through GUI.drawn and what ReplayStore holds. SavedTwice and OpenPanel
 * build the shared starting states: two records for level key "0:101", then the level's panel
 * opened by right-click. The tests cover renaming, deleting, locked loading, looping without
 * campaign progress, overwriting on edit, records with a missing unit, the disabled setting and
 * language choice.
 */
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using TabsLevelReplay.Example;
using UnityEngine;
using Xunit;

namespace TabsLevelReplay.Tests
{
    public class PanelAndReplayTests
    {
        /// <summary>
        /// The first win on a level with no records is saved without asking, so the second win has
        /// to be kept through the save button. Record 1 holds Knight, Archer and Knight at x 0, 2
        /// and 4; record 2 holds one Knight at (1, 1).
        /// </summary>
        static Host SavedTwice()
        {
            var host = Game.Fresh();
            host.Play("level 1", "place Knight 0 0", "place Archer 2 0", "place Knight 4 0", "start", "win red");
            host.Play("level 1", "place Knight 1 1", "start", "win red", "wait 0.5s", "click 保存这次", "wait 0.5s");
            return host;
        }

        static Host OpenPanel(Host host, string level)
        {
            host.Play("menu", "click Campaign 1", "rclick " + level, "wait 0.3s");
            return host;
        }

        /// <summary>
        /// Matches by substring, so "Level 1 1" is also found inside a longer label.
        /// </summary>
        static bool Shows(string text) { return GUI.drawn.Any(d => d.text != null && d.text.Contains(text)); }

        [Fact]
        public void PanelListsRenamesAndDeletesRecords()
        {
            var host = OpenPanel(Game.Fresh(), "Level 2");
            Assert.True(Shows("这个关卡还没有录像"));
            host.Play("key Escape", "wait 0.3s");
            Assert.False(Shows("关卡回放"));

            OpenPanel(SavedTwice(), "Level 1");
            Assert.True(Shows("Level 1 1") && Shows("Level 1 2"));
            // Erase clears the name field before typing, and Return commits the name to the store.
            host.Play("rclick Level 1 1", "erase", "type Dawn raid", "key Return");
            Assert.Equal("Dawn raid", ReplayStore.GetEntries("0:101")[0].name);
            // Committing an empty name brings back the numbered default name.
            host.Play("rclick Dawn raid", "erase", "key Return");
            Assert.Equal("Level 1 1", ReplayStore.GetEntries("0:101")[0].name);

            // Index 1 is the second record's delete button. GUI rects have a top-left origin, so y
            // is flipped to Screen.height - y before clicking in screen space.
            var delete = GUI.drawn.Where(d => d.text == "删除").ToList()[1].rect.center;
            host.Click(new Vector2(delete.x, Screen.height - delete.y), 0);
            // A single click deletes nothing, so deleting takes a second click on the same spot.
            Assert.Equal(2, ReplayStore.GetEntries("0:101").Count);
            host.Click(new Vector2(delete.x, Screen.height - delete.y), 0);
            // Reloading from disk shows that the deletion was written out and not only made in
            // memory.
            ReplayStore.Init();
            Assert.Single(ReplayStore.GetEntries("0:101"));
        }

        [Fact]
        public void CustomBattleCardOpensItsRecordsOnRightClickAndLoadsThemDirectly()
        {
            var host = Game.Fresh();
            host.Play("custom", "click Hill Fort", "place Knight 0 0", "place Archer 2 0", "start", "win red");
            Assert.Single(ReplayStore.GetEntries("0:201"));

            host.Play("custom", "rclick Hill Fort", "wait 0.3s");
            Assert.True(Shows("Hill Fort 1"));
            // Right-clicking must open the replay panel and leave every card's details closed.
            Assert.All(Object.FindObjectsOfType(typeof(CustomContentBattleButton)).Cast<CustomContentBattleButton>(), card => Assert.False(card.DetailsShown));

            // Clearing completed levels lets the check after the win show that a replayed win
            // marks no progress.
            CampaignPlayerDataHolder.CompletedLevels.Clear();
            host.Play("click Hill Fort 1", "wait 0.3s");
            Assert.Equal("Hill Fort", CampaignPlayerDataHolder.GetCurrentLevel().Entity.Name);
            Assert.True(Host.Mode.Brush.IsBlocked);
            host.Play("start", "win red", "wait 2s");
            // After the win the recorded formation is placed again and the battle has ended, while
            // the store still holds one record.
            Assert.Equal(new[] { 0f, 2f }, Host.Mode.TeamLayouts.GetTeamLayout(Team.Red).Select(u => u.m_position.x));
            Assert.False(Host.Mode.InBattle);
            Assert.Empty(CampaignPlayerDataHolder.CompletedLevels);
            Assert.Single(ReplayStore.GetEntries("0:201"));
        }

        [Fact]
        public void LoadPlacesTheRecordLockedAndLoopsWithoutProgress()
        {
            var host = OpenPanel(SavedTwice(), "Level 1");
            CampaignPlayerDataHolder.CompletedLevels.Clear();
            host.Play("click Level 1 1", "wait 0.3s");
            var mode = Host.Mode;
            Assert.Equal(new[] { 0f, 2f, 4f }, mode.TeamLayouts.GetTeamLayout(Team.Red).Select(u => u.m_position.x));
            Assert.True(mode.Brush.IsBlocked);
            // The brush is blocked, so clearing the red side must leave all three loaded units in
            // place.
            host.Play("clear red");
            Assert.Equal(3, mode.TeamLayouts.GetTeamLayout(Team.Red).Count);

            // "next" after a replay win does not advance: the same level comes back locked with
            // its units and no match over.
            host.Play("start", "win red", "next", "wait 2s");
            Assert.Empty(CampaignPlayerDataHolder.CompletedLevels);
            Assert.Equal("Level 1", CampaignPlayerDataHolder.GetCurrentLevel().Entity.Name);
            Assert.False(Host.Mode.MatchOver);
            Assert.Equal(3, Host.Mode.TeamLayouts.GetTeamLayout(Team.Red).Count);
            Assert.True(Host.Mode.Brush.IsBlocked);
        }

        [Fact]
        public void EditOverwritesTheRecordWhenThePlayerSaysSo()
        {
            var host = OpenPanel(SavedTwice(), "Level 1");
            var edit = GUI.drawn.First(d => d.text == "修改").rect.center;
            host.Click(new Vector2(edit.x, Screen.height - edit.y), 0);
            // After "remove red 0" and one Knight placed at (5, 5), the overwrite button replaces
            // the edited record instead of adding a third one.
            host.Play("wait 0.3s", "remove red 0", "place Knight 5 5", "start", "win red", "wait 0.5s", "click 覆盖原录像", "wait 2s");
            ReplayStore.Init();
            var entries = ReplayStore.GetEntries("0:101");
            Assert.Equal(2, entries.Count);
            Assert.Contains(entries[0].unitsTeam0, u => u.x == 5f && u.z == 5f);
        }

        [Fact]
        public void RecordWithAMissingUnitIsLockedUntilTheUnitIsBack()
        {
            var host = SavedTwice();
            // Record 1 holds an Archer. The finally block restores the blueprint because every
            // test shares one host.
            Host.RemoveBlueprint("Archer");
            try
            {
                OpenPanel(host, "Level 1");
                host.Play("hover Level 1 1", "wait 0.3s");
                Assert.True(Shows("• Archer ×1"));
                host.Play("click Level 1 1", "wait 0.3s");
                // A record with a missing unit lists the unit when hovered and loads no mode when
                // clicked.
                Assert.Null(Host.Mode);
            }
            finally { Host.AddBlueprint("Archer"); }
            // Once the wait is over, the missing-unit line must be gone and the same click must
            // load the record.
            host.Play("wait 1.6s");
            Assert.False(Shows("• Archer"));
            host.Play("click Level 1 1", "wait 0.3s");
            Assert.NotNull(Host.Mode);
        }

        [Fact]
        public void DisabledPluginRecordsNothingAndOpensNoPanel()
        {
            var host = Game.Fresh();
            ReplayPlugin.Instance._cfgEnabled.Value = false;
            try
            {
                OpenPanel(host, "Level 2");
                Assert.False(Shows("关卡回放"));
                // Two wins cover both the save-at-once path and the prompt path, and neither must
                // store anything.
                for (int i = 0; i < 2; i++) host.Play("level 2", "place Knight 0 0", "start", "win red", "wait 1s");
                Assert.Empty(ReplayStore.GetEntries("0:102"));
                host.Play("next", "wait 1s");
                Assert.Equal("Level 3", CampaignPlayerDataHolder.GetCurrentLevel().Entity.Name);
            }
            finally { ReplayPlugin.Instance._cfgEnabled.Value = true; }
        }

        [Fact]
        public void LanguageFollowsTheGameLocaleThenItsCulture()
        {
            try
            {
                // Locale 7 picks the first (Chinese) text. With locale 0 the culture decides, and
                // a null culture falls back to the first text. The finally block restores the
                // defaults to match the host's "zh" setting.
                Localizer.m_locale = 7;
                Assert.Equal("中", Lang.T("中", "en"));
                Localizer.m_locale = 0;
                Localizer.ActiveCultureInfo = new CultureInfo("en-US");
                Assert.Equal("en", Lang.T("中", "en"));
                Localizer.ActiveCultureInfo = null;
                Assert.Equal("中", Lang.T("中", "en"));
            }
            finally { Localizer.m_locale = 7; Localizer.ActiveCultureInfo = new CultureInfo("zh-CN"); }
        }
    }
}
