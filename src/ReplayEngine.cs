/*
 * Records both teams' formations when a campaign battle starts and, after a win, saves them
 * automatically on a first clear or offers to save or overwrite them. When a replayed battle ends,
 * it restarts the same level and injects the saved formation again. Everything is kept in static
 * fields shared by game hooks and per-frame ticks: LoadReplay and the loop builders put a
 * PendingReplay into ReplayRuntime, SubstituteLayout swaps it into the game's layout during
 * placement, and AfterPlaceLayout marks the injection done and either locks the formation or
 * enables edit mode. TickReplayExit advances a small timed state machine: a delayed restart
 * request, then issuing the restart, then waiting for re-injection. TickCurtainGuard and
 * TickLoadWatchdog cover curtains left closed and level loads that never start. Private game
 * members are reached by reflection, looked up once and cached, and most reflected calls sit
 * inside try blocks so a missing member only produces a log line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TabsLevelReplay
{
    /// <summary>
    /// 录像的生命周期全在这里：抓取、循环回放、修改模式、过关询问、UI 状态栈。
    /// </summary>
    internal static class ReplayEngine
    {
        /// <summary>
        /// Instance members of any visibility. It is used for private game fields and methods such
        /// as m_unitsSpawnMonitor, RestartMatch and the menu UI members.
        /// </summary>
        const BindingFlags BF_ALL = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Static members of any visibility. DoRestartReplay uses it to read the private static
        /// level index of CampaignPlayerDataHolder.
        /// </summary>
        const BindingFlags BF_STATIC = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Stage 1 of TickReplayExit gives up after this many consecutive failed restart attempts.
        /// Attempts are spaced 1.2 s apart, so three failures end the loop roughly 2.4 s after the
        /// first one.
        /// </summary>
        private const int RestartMaxTry = 3;

        // ------------------------------------------------ 抓取 / 过关判定 / 回到摆阵

        internal static TABSCampaignLevelAsset CapturedLevel;
        /// <summary>
        /// Computed once in OnBattleStarted. It is true only for a valid campaign level reached
        /// while edit mode, the edit loop or ReplayRuntime.ReplayLevelActive is set. OnBattleWon
        /// refuses to record such a battle unless edit mode is on.
        /// </summary>
        internal static bool BattleFromReplay;

        // ------------------------------------------------ 录像播放 / 回放会话

        internal static bool ReplayBattleFinished;
        // ------------------------------------------------ 修改模式：改了阵型打通后，询问是否覆盖原录像

        internal static bool ReplayEditMode;
        /// <summary>
        /// Level key of the replay being edited. Together with _editSeq it lets EnsureEditMode turn
        /// ReplayEditMode back on after something has cleared it.
        /// </summary>
        internal static string _editKey;
        /// <summary>
        /// Sequence number of the replay entry being edited. A value of zero or less means no
        /// entry, and EnsureEditMode then does nothing.
        /// </summary>
        internal static int _editSeq;
        /// <summary>
        /// One-shot request read and cleared by BuildLoopPending. OnBattleWon sets it when an
        /// edited formation turned out unchanged, so the next loop run still starts in edit mode.
        /// </summary>
        internal static bool _loopNextEditMode;
        /// <summary>
        /// 修改模式的循环重放仍在进行：重摆时继续按修改模式注入。
        /// </summary>
        internal static bool _editLoopActive;
        /// <summary>
        /// True only while InvokeRestartMatch runs the reflected RestartMatch call. The finally
        /// block resets it even when the call throws.
        /// </summary>
        internal static bool _restartByUs;
        /// <summary>
        /// Campaign that owns the replayed level. ResolveReturnCampaign tries it right after
        /// _returnCampaign.
        /// </summary>
        internal static TABSCampaignAsset _replayCampaign;
        /// <summary>
        /// 这一局注入了录像阵型；战斗结束时清掉。
        /// </summary>
        internal static bool ReplaySafetyActive;

        // ------------------------------------------------ 循环回放：结束后回到同一关摆阵再放一遍

        // 0: 空闲 1: 准备重新开始 2: 已发起重启，等重启完成
        internal static int ReturnStage;
        static float _returnAt;
        static float _returnDeadline;

        /// <summary>
        /// Level of the replay currently looping. Together with _loopEntry it is required by
        /// KickRestartNow, DoRestartReplay and DoRestartMatch, and each of them bails out if either
        /// is null.
        /// </summary>
        internal static TABSCampaignLevelAsset _loopLevel;
        /// <summary>
        /// Saved entry being looped. Its unit lists are re-injected on each restart, and its seq
        /// and name feed the HUD and the toasts.
        /// </summary>
        internal static ReplayEntryData _loopEntry;
        /// <summary>
        /// Campaign level index captured at load time; -1 means unknown. In that case
        /// DoRestartReplay searches the current campaign and then reads the private static level
        /// index.
        /// </summary>
        internal static int _loopIndex = -1;
        /// <summary>
        /// Number of loop runs started. BuildLoopPending increments it before the messages are
        /// built, so the first restart after a load reports run 1.
        /// </summary>
        internal static int _loopCount;
        /// <summary>
        /// Consecutive failed stage-1 attempts, compared against RestartMaxTry.
        /// </summary>
        static int _restartTry;
        /// <summary>
        /// _restartAt is the earliest time of the next stage-1 or stage-2 check. _restartDeadline
        /// is the hard limit after which TickReplayExit aborts the loop: 25 s for stage 1 and 20 s
        /// for stage 2.
        /// </summary>
        static float _restartAt;
        static float _restartDeadline;
        /// <summary>
        /// OnBeforeEnterPlacement treats this as proof that the coming placement reset belongs to
        /// the replay. AfterPlaceLayout clears it once both teams are injected.
        /// </summary>
        static bool _expectPlacementReset;   // 确实发起了「重摆上一局」
        /// <summary>
        /// Time and count of the stage-2 fallback. TryForceInject runs at most 3 times: first 0.9 s
        /// after the reset was sent, then every 2 s.
        /// </summary>
        static float _forceInjectAt;
        static int _forceInjectTry;
        /// <summary>
        /// CurtainsClose opens a 30 s window. During that window TickCurtainGuard reopens stuck
        /// curtains every 0.2 s once the replayed battle is running.
        /// </summary>
        static float _curtainGuardUntil;
        static float _curtainGuardNextAt;
        /// <summary>
        /// ResumeCampaignFlow loads the next campaign level only while this is true. Every save or
        /// ask path in OnBattleWon resets it to false.
        /// </summary>
        internal static bool _campaignBlocked;
        /// <summary>
        /// Raised while the "save this run too?" question is open after a win on a level that
        /// already has recordings. ResumeCampaignFlow lowers it.
        /// </summary>
        internal static bool _holdNextLevel;
        // ------------------------------------------------ HUD：回放醒了才显示，回主菜单自己收掉

        internal static bool _hudArm;
        /// <summary>
        /// HUD data copied from the looping entry or from LoadReplay. It is shown only while
        /// _hudArm is set and ReplayHudShouldShow agrees.
        /// </summary>
        internal static int _hudSeq;
        internal static string _hudName = "";
        internal static string _hudLevelName = "";
        internal static bool _hudEdit;
        /// <summary>
        /// Campaign to show when going back to the level page. It has top priority in
        /// ResolveReturnCampaign and is required before TickReturnPolish regenerates an empty grid.
        /// </summary>
        static TABSCampaignAsset _returnCampaign;
        static bool _returnRetried;
        /// <summary>
        /// Set by MarkReturnAfterReplay. TickReplayExit turns it into BeginRestartReplay once
        /// _returnPendingAt has passed, and pushes that time out by 0.5 s while a question dialog
        /// is open.
        /// </summary>
        static bool _returnPending;
        static float _returnPendingAt;
        static int _gridTryCount;
        /// <summary>
        /// CampaignFlowSuppressed reports true until this time: 30 s after a replay battle ends and
        /// 60 s after a restart is started or a loop run is built.
        /// </summary>
        static float _suppressCampaignUntil;

        // MainMenuStateHandler 的选关 UI 与当前菜单状态（反射）
        static FieldInfo _levelSelectField;
        /// <summary>
        /// Menu state enum of MainMenuStateHandler. ReadMenuState reads it as an int, and
        /// ShowMenuLevelPage writes the target page into it.
        /// </summary>
        static FieldInfo _menuStateField;
        /// <summary>
        /// The lookup runs only once. Fields that do not exist stay null, and the readers fall
        /// back: LevelSelectUIReady answers true, ReadMenuState answers -1.
        /// </summary>
        static bool _returnFieldsChecked;
        // Unit 上的生成监视器字段（反射）
        static FieldInfo _monField;
        static bool _monFieldChecked;

        // LevelSelection（战役列表 UI）
        static Type _lsType;
        /// <summary>
        /// Private LevelSelection members, resolved once by CheckLevelSelectionFields. Any of them
        /// may be null, and OpenCampaignGrid simply skips the steps whose member is missing.
        /// </summary>
        static FieldInfo _lsSelLevelField;
        static FieldInfo _lsSelCellField;
        static FieldInfo _levelTypeField;
        static MethodInfo _lsLoadCampaign;
        static MethodInfo _lsPopulate;
        static MethodInfo _lsOnCampaignClicked;
        static bool _lsFieldsChecked;
        /// <summary>
        /// Text of the first reflection failure. It is only reported in OpenCampaignGrid's warning
        /// when no way of opening the grid worked.
        /// </summary>
        static string _lsFieldError;
        static float _returnDiagAt;

        // InterfaceStateManager（菜单状态栈）
        static Type _ismType;
        /// <summary>
        /// OpenUIComponent is resolved by its exact (UIComponent, bool) signature, so an overload
        /// with a different signature is not picked up.
        /// </summary>
        static MethodInfo _ismOpen;
        static FieldInfo _uiCompStateManagerField;
        static FieldInfo _lsStateManagerField;
        static bool _ismChecked;
        static string _ismError;
        /// <summary>
        /// The campaign's name is kept separately, so ResolveReturnCampaign can find the campaign
        /// again by name among the loaded campaigns when the object reference is gone.
        /// </summary>
        static string _replayCampaignName;
        /// <summary>
        /// Replayed level. ResolveReturnCampaign uses it to find the owning campaign.
        /// </summary>
        static TABSCampaignLevelAsset _replayLevelHint;
        /// <summary>
        /// Set while a game scene is open and any replay flag is on. After the game scene has been
        /// gone for 0.6 s, TickReplayFlags clears the session.
        /// </summary>
        static bool _replayWasInGame;
        /// <summary>
        /// _sawLoading notes that a loading phase happened. _loadingWasOurs notes that it fell
        /// inside the _selfNavUntil window, which only changes the reason passed to NoteSceneLoad.
        /// </summary>
        static bool _sawLoading;
        static bool _loadingWasOurs;
        /// <summary>
        /// End of an 8 s window after our own level load. NoteSceneLoad ignores loads that finish
        /// before this time.
        /// </summary>
        static float _selfNavUntil;
        /// <summary>
        /// Time of the latest replay request. TickReplayFlags drops the request if no game scene is
        /// reached within 20 s of it.
        /// </summary>
        static float _replayActiveSetAt;
        /// <summary>
        /// Time the game scene was first found missing after a replay battle. Zero means the timer
        /// is not running.
        /// </summary>
        static float _notInGameSince;

        // MainMenuUIHandler（菜单画布页面切换）
        static Type _mmType;
        /// <summary>
        /// menuStates is scanned for the entry whose levelSelectIsOut is true. _mmCurField is the
        /// backing field of the currentMenuState property and is written directly.
        /// </summary>
        static FieldInfo _mmStatesField;
        static FieldInfo _mmCurField;
        static FieldInfo _mmStateHandlerField;
        static MethodInfo _mmToggle;
        static bool _mmChecked;
        /// <summary>
        /// TickReturnPolish repeats its repairs every 0.25 s (_polishNextAt) until _polishUntil,
        /// then calls ResetReturnState. _polishCount selects which passes write diagnostics.
        /// </summary>
        static float _polishUntil;
        static float _polishNextAt;
        static int _polishCount;

        /// <summary>
        /// Counts entries with no identifier at all, meaning both modId and unitId are zero. A null
        /// list or null entries add nothing. Example: [{mod 0, unit 0}, {mod 0, unit 5}, null]
        /// gives 1.
        /// </summary>
        internal static int CountMissingIds(List<ReplayUnitData> list)
        {
            if (list == null) return 0;
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ReplayUnitData d = list[i];
                if (d != null && d.modId == 0 && d.unitId == 0) n++;
            }
            return n;
        }

        /// <summary>
        /// 两个阵型是否相同：按兵种 + 量化后的站位和朝向逐个比对，数量也要一致。
        /// </summary>
        internal static bool FormationSame(List<ReplayUnitData> a, List<ReplayUnitData> b)
        {
            // A null list counts as empty, so FormationSame(null, an empty list) is true, and two
            // empty formations are equal.
            int na = a == null ? 0 : a.Count;
            int nb = b == null ? 0 : b.Count;
            if (na != nb) return false;
            if (na == 0) return true;

            // Multiset comparison: each key of b is counted, then each key of a consumes one
            // count. Since the totals are equal, consuming every key means the two contain the
            // same keys equally often. Example: a=[K,K], b=[K,J] gives cb {K:1,J:1}; the first K
            // drops K to 0, and the second K finds 0 left and returns false.
            Dictionary<string, int> cb = new Dictionary<string, int>();
            for (int i = 0; i < nb; i++)
            {
                string k = UnitCompareKey(b[i]);
                cb[k] = cb.ContainsKey(k) ? cb[k] + 1 : 1;
            }
            for (int i = 0; i < na; i++)
            {
                string k = UnitCompareKey(a[i]);
                int left = cb.ContainsKey(k) ? cb[k] : 0;
                if (left <= 0) return false;
                cb[k] = left - 1;
            }
            return true;
        }

        /// <summary>
        /// 比较「同一个兵、同一个挡位」：ID 加上把站位量到 0.5 格里（容忍编辑器里摸一下的抖动）。
        /// 朝向按 10° 取整，接近 0° 的都算 0°。
        /// </summary>
        static string UnitCompareKey(ReplayUnitData d)
        {
            // Null entries all share the key "null", so they only match other null entries.
            if (d == null) return "null";
            // Positions are bucketed to half-unit steps. x=3.1 gives 6.2 and rounds to 6, x=3.2
            // gives 6.4 and rounds to 6, so both land in bucket 6. x=3.3 gives 6.6 and rounds to
            // 7.
            int qx = Mathf.RoundToInt(d.x * 2f);
            int qz = Mathf.RoundToInt(d.z * 2f);
            // Rotation is rounded to the nearest 10°, and Mathf.RoundToInt rounds halves to even.
            // Example: 355 gives 35.5, rounded to 36, so 360, which %360 makes 0. And -7 gives
            // -0.7, rounded to -1, so -10, which +360 makes 350.
            int rot = Mathf.RoundToInt(d.rot / 10f) * 10;
            if (rot < 0) rot += 360;
            rot = rot % 360;
            // After rounding only 350, 0 and 10 fall into this window, so rotations within about
            // ±15° of zero all share the key 0.
            if (rot >= 350 || rot <= 10) rot = 0;
            // The key holds unitId but not modId, so two units that differ only in modId compare
            // as the same unit.
            return d.unitId + "|" + qx + "|" + qz + "|" + rot;
        }

        /// <summary>游戏漏报单位出生时补一次：直接通知单位自己的生成监视器。</summary>
        internal static void ForceNotifySpawned(Unit unit)
        {
            // The spawn-monitor field is looked up once. If the field does not exist, or the unit
            // has no monitor, the call returns without doing anything.
            if (unit == null) return;
            try
            {
                if (!_monFieldChecked)
                {
                    _monFieldChecked = true;
                    _monField = typeof(Unit).GetField("m_unitsSpawnMonitor", BF_ALL);
                }
                if (_monField == null) return;
                var mon = _monField.GetValue(unit) as TFBGames.UnitsSpawnMonitor;
                if (mon == null) return;
                // Calling OnUnitStart directly registers the unit with its monitor as if the game
                // had reported the spawn itself. Exceptions are caught and logged.
                mon.OnUnitStart(unit);
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogWarning("补报到生成监视器失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Full reset for a battle, scene load or placement judged to be normal play.
        /// ClearReplaySession, which includes ResetReturnState, plus loop data, curtain guard,
        /// campaign hold, HUD, edit fields and the placement lock.
        /// </summary>
        static void ClearNormalResidue()
        {
            ClearReplaySession();
            ReturnStage = 0;
            _returnPending = false;
            _loopCount = 0;
            _loopLevel = null;
            _loopEntry = null;
            _curtainGuardUntil = 0f; _curtainGuardNextAt = 0f;
            _suppressCampaignUntil = 0f;
            _campaignBlocked = false;
            _holdNextLevel = false;
            _hudArm = false;
            _expectPlacementReset = false;
            // Errors from ClearEditMode are swallowed. The following lines reset the same edit
            // fields anyway, leaving _editKey as "" instead of null.
            try { ClearEditMode(); } catch { }
            ReplayEditMode = false;
            _editSeq = 0;
            _editKey = "";
            _loopNextEditMode = false;
            _editLoopActive = false;
            _lockArm = false;
            _weBlocked = false;
        }

        // ------------------------------------------------ 拿到「当前战斗里真正的关卡」

        internal static void OnBattleStarted()
        {
            // Capture state is reset first, so a battle that returns early below leaves nothing
            // from the previous battle for OnBattleWon to save.
            CapturedLevel = null;
            CapturedTeam0 = new List<ReplayUnitData>();
            CapturedTeam1 = new List<ReplayUnitData>();
            // 新一场开始时清掉上一场的兜底开关；下面可能又会根据这一场的情况重新点亮。
            _suppressCampaignUntil = 0f;
            _returnPending = false;

            // 回放/修改的运行时标记可能残留到下一场：开战时按这一场是否真的是回放局统一校正。
            TABSCampaignLevelAsset currentLevel = null;
            try { currentLevel = CampaignPlayerDataHolder.GetCurrentLevel(); } catch { }
            // A level counts as a campaign level only if ReplayRuntime.LevelKeys yields at least
            // one key. Any exception while reading the current level also means "not a campaign
            // level".
            bool inCampaignLevel = currentLevel != null && ReplayRuntime.LevelKeys(currentLevel).Length > 0;
            BattleFromReplay = inCampaignLevel && (ReplayEditMode || _editLoopActive || ReplayRuntime.ReplayLevelActive);
            // Reset for the new battle. AfterPlaceLayout sets it true again when both teams of a
            // pending replay have been injected.
            ReplayRuntime.AppliedThisBattle = false;
            // 修改模式标记被抹掉时，按记下的录像编号接回来。
            EnsureEditMode();

            // Outside a usable campaign level, all replay state is cleared and nothing is
            // captured.
            if (!inCampaignLevel)
            {
                ReplayPlugin.LogInfo("开战校验: 当前不是有效战役关卡, 清除残留回放状态");
                ClearNormalResidue();
                return;
            }
            // A normal battle also clears leftover replay state, but it continues below, so its
            // formation is captured and can be recorded on a win.
            if (!BattleFromReplay)
            {
                ReplayPlugin.LogInfo("开战校验: 这一场没有注入回放阵型, 清除残留回放状态(按正常战斗处理)");
                ClearNormalResidue();
            }

            // 先保住战役引用，后面有好几处提前 return。
            if (BattleFromReplay)
            {
                // The campaign is taken from the data holder, falling back to the menu handler. It
                // is secured before the early returns so the return-to-menu code can still find
                // it.
                try { _replayCampaign = CampaignPlayerDataHolder.SelectedCampaign; } catch { }
                if (_replayCampaign == null)
                {
                    try { if (MainMenuStateHandler.Instance != null) _replayCampaign = MainMenuStateHandler.Instance.SelectedCampaign; }
                    catch { }
                }
            }

            // With the Enabled setting off nothing is captured, so OnBattleWon records and asks nothing.
            if (ReplayPlugin.Instance != null && ReplayPlugin.Instance._cfgEnabled != null && !ReplayPlugin.Instance._cfgEnabled.Value) return;
            // 抓取阵型要用到游戏模式的 TeamLayouts
            BaseGameMode mode = ReplayRuntime.GetCurrentGameMode();
            // Without a game mode there are no TeamLayouts to read, so nothing is captured and
            // OnBattleWon will find CapturedLevel null.
            if (mode == null) { return; }

            // The level is read a second time with its own error logging. Any failure here also
            // leaves CapturedLevel null.
            TABSCampaignLevelAsset level = null;
            try { level = CampaignPlayerDataHolder.GetCurrentLevel(); }
            catch (Exception e) { ReplayPlugin.LogWarning("抓取时读取当前关卡失败: " + e.Message); return; }
            if (level == null) { ReplayPlugin.LogInfo("当前不是战役关卡(拿不到关卡数据), 跳过阵型抓取"); return; }

            if (ReplayRuntime.LevelKeys(level).Length == 0)
            {
                ReplayPlugin.LogInfo("关卡没有可用标识, 跳过阵型抓取: " + ReplayRuntime.LevelName(level));
                return;
            }

            // CapturedLevel is set only after every check has passed. OnBattleWon treats null as
            // "nothing to record".
            CapturedLevel = level;
            // Red is the player's side and Blue the enemy. This matches team0/team1 in every
            // ReplayUnitData list and PendingReplay in this class.
            CapturedTeam0 = ReplayRuntime.CaptureTeam(mode.TeamLayouts, Team.Red);
            CapturedTeam1 = ReplayRuntime.CaptureTeam(mode.TeamLayouts, Team.Blue);
            ReplayPlugin.LogInfo("已抓取阵型: " + ReplayRuntime.LevelName(level)
                + " 我方=" + DescribeCaptured(CapturedTeam0) + " 敌方=" + DescribeCaptured(CapturedTeam1)
                + (BattleFromReplay ? " (回放演示, 不记录)" : ""));
        }

        /// <summary>
        /// Builds a log summary: the total count, then how many entries have a nonzero id, a unit
        /// name and an asset name. Null entries count toward the total only. Example: [{unitId 5,
        /// unitName "a"}, null] gives "2个(有ID 1/有名 1/有资产名 0)".
        /// </summary>
        internal static string DescribeCaptured(List<ReplayUnitData> list)
        {
            if (list == null) return "0个";
            int withId = 0; int withName = 0; int withAsset = 0;
            for (int i = 0; i < list.Count; i++)
            {
                ReplayUnitData d = list[i];
                if (d == null) continue;
                if (d.modId != 0 || d.unitId != 0) withId++;
                if (!string.IsNullOrEmpty(d.unitName)) withName++;
                if (!string.IsNullOrEmpty(d.assetName)) withAsset++;
            }
            return list.Count + "个(有ID " + withId + "/有名 " + withName + "/有资产名 " + withAsset + ")";
        }

        // ------------------------------------------------ 过关判定：只有打赢才记录

        internal static void OnBattleWon(Team winningTeam)
        {
            // Cleared at the end of every battle, whatever the result.
            ReplaySafetyActive = false;
            // A battle also counts as a replay if injection completed, even when BattleFromReplay
            // was not set at battle start.
            bool wasReplay = BattleFromReplay || ReplayRuntime.AppliedThisBattle;

            // CapturedLevel is consumed here, so a second call for the same battle sees null and
            // records nothing.
            TABSCampaignLevelAsset level = CapturedLevel;
            CapturedLevel = null;

            // Only a Red win counts as a clear. Losses in replay battles still schedule the loop
            // restart, and losses in normal battles do nothing.
            if (winningTeam != Team.Red)
            {
                // 没赢：回放局照样循环重放，正常战斗什么都不做
                if (wasReplay)
                {
                    ReplayPlugin.LogInfo("回放关卡: 这一场没赢, 不记录新录像");
                    MarkReturnAfterReplay();
                }
                return;
            }

            // Outside edit mode, replay battles never produce a new recording, whether won or
            // lost.
            if (wasReplay && !ReplayEditMode)
            {
                ReplayPlugin.LogInfo("回放关卡: 这场不记录新录像 (胜负都不计入)");
                MarkReturnAfterReplay();
                return;
            }

            // Each early exit still calls MarkReturnAfterReplay for replay battles, so the loop
            // keeps running even when there is nothing to save.
            if (level == null) { if (wasReplay) MarkReturnAfterReplay(); return; }
            // A battle with no units on either side is not saved.
            if (CapturedTeam0.Count == 0 && CapturedTeam1.Count == 0) { if (wasReplay) MarkReturnAfterReplay(); return; }

            ReplayEntryData entry = new ReplayEntryData();
            // Local time, precise to the minute.
            entry.timeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            entry.levelName = ReplayRuntime.LevelName(level);
            entry.unitsTeam0 = CapturedTeam0;
            entry.unitsTeam1 = CapturedTeam1;
            entry.unitCountTeam0 = CapturedTeam0.Count;
            entry.unitCountTeam1 = CapturedTeam1.Count;

            // LevelKey (a single key) is what the store files entries under. LevelKeys was only
            // used above to check that some key exists.
            string key = ReplayRuntime.LevelKey(level);
            if (string.IsNullOrEmpty(key)) { if (wasReplay) MarkReturnAfterReplay(); return; }

            // Edit-mode win. Both edit flags are forced on so the following loop run stays in edit
            // mode, and a missing seq or key is filled from the loop entry or the current level.
            if (ReplayEditMode || _editLoopActive)
            {
                ReplayEditMode = true;
                _editLoopActive = true;
                if (_editSeq <= 0 && _loopEntry != null) _editSeq = _loopEntry.seq;
                if (string.IsNullOrEmpty(_editKey)) _editKey = key;
                // Falls back to the level key just computed, so the lookup and the overwrite
                // question always get a key.
                string editKey = string.IsNullOrEmpty(_editKey) ? key : _editKey;

                // 与原录像阵型一样的话没必要弹窗覆盖（覆盖同样的阵型等于什么都没做）
                ReplayEntryData old = null;
                try { old = ReplayStore.FindEntry(editKey, _editSeq); }
                catch (Exception ex) { ReplayPlugin.LogWarning("读取原录像失败: " + ex.Message); }
                // If the original entry cannot be read, old stays null and the code falls through
                // to asking about the overwrite.
                if (old != null
                    && FormationSame(CapturedTeam0, old.unitsTeam0)
                    && FormationSame(CapturedTeam1, old.unitsTeam1))
                {
                    ReplayPlugin.LogInfo("修改模式: 阵型与原录像完全一致, 不询问覆盖, 保留原录像");
                    if (ReplayPlugin.Instance != null)
                        ReplayPlugin.Instance.ShowToast(Lang.T("阵型没有改动 · 保留原录像", "No formation change · original replay kept"));
                    // An unchanged formation skips the dialog. The next run is flagged as edit
                    // mode and restarted at once, instead of going through the 0.5 s delay of
                    // MarkReturnAfterReplay.
                    _loopNextEditMode = true;
                    KickRestartNow();
                    return;
                }

                ReplayPlugin.LogInfo("修改模式: 这一关打通了, 询问是否用新阵容覆盖录像 #" + _editSeq);
                // The restart is registered before the question is shown. TickReplayExit holds it
                // back while AnyAskOpen reports the dialog as open, then proceeds.
                MarkReturnAfterReplay();
                if (ReplayPlugin.Instance != null)
                    ReplayPlugin.Instance.AskOverwriteReplay(editKey, _editSeq, entry);
            }
            else
            {
                // Normal win. With no recordings yet, the run is saved automatically; otherwise
                // the player is asked whether to keep this one too.
                int cnt = ReplayStore.GetEntries(key).Count;
                if (cnt == 0)
                {
                    // AddEntry returns the number of entries now stored for the key. The log and
                    // the toast read entry.seq and entry.name after it returns.
                    int total = ReplayStore.AddEntry(key, entry.levelName, entry);
                    ReplayPlugin.LogInfo("首次通关, 自动保存回放 #" + entry.seq + " [" + entry.name + "] " + entry.timeText
                        + " (我方=" + entry.unitCountTeam0 + " 敌方=" + entry.unitCountTeam1 + "), 当前共 " + total + " 条");
                    if (ReplayPlugin.Instance != null)
                        ReplayPlugin.Instance.ShowToast(Lang.T("首次通关 · 已记录回放 ", "First clear · replay saved ")
                            + entry.name + " (" + total + "/" + ReplayStore.MaxSlots + ")");
                    // 首次通关放行继续走（不登记循环重放）
                    _campaignBlocked = false;
                    // The first clear lets campaign progress continue: nothing holds the next
                    // level, and the suppression window is dropped.
                    _holdNextLevel = false;
                    _suppressCampaignUntil = 0f;
                }
                else
                {
                    ReplayPlugin.LogInfo("该关卡已有 " + cnt + " 条录像, 询问是否保存这一次的");
                    _holdNextLevel = true;   // 先压住进入下一关，等玩家回答
                    _campaignBlocked = false;
                    if (ReplayPlugin.Instance != null)
                        ReplayPlugin.Instance.AskSaveNewReplay(key, entry);
                }
            }
        }

        // ------------------------------------------------ 循环回放：重启用最稳的路子

        internal static void KickRestartNow()
        {
            // Does nothing while a restart is already running or when loop data is missing.
            // Otherwise it cancels any delayed request and enters stage 1 at once.
            if (ReturnStage != 0) return;
            if (_loopLevel == null || _loopEntry == null) return;
            _returnPending = false;
            BeginRestartReplay();
        }

        /// <summary>按循环中的录像恢复 HUD 显示的编号和名字。</summary>
        internal static void SyncHudFromLoopEntry()
        {
            if (_loopEntry == null) return;
            _hudSeq = _loopEntry.seq;
            _hudName = _loopEntry.name;
            _hudArm = true;
        }

        internal static void ResumeCampaignFlow()
        {
            _holdNextLevel = false;
            if (!_campaignBlocked) return;
            _campaignBlocked = false;
            try
            {
                CampaignPlayerDataHolder.LoadNextCampaignLevel();
                ReplayPlugin.LogInfo("询问提示: 已放行战役推进(进入下一关)");
            }
            catch (Exception e) { ReplayPlugin.LogWarning("放行战役推进失败: " + e.Message); }
        }

        internal static void BeginRestartReplay()
        {
            // Enters stage 1: first attempt 0.05 s later, a 25 s overall deadline, and 60 s of
            // campaign suppression. It returns silently if a stage is already active, so callers
            // re-check ReturnStage.
            if (ReturnStage != 0) return;
            _returnPending = false;
            ReturnStage = 1;
            _restartTry = 0;
            _restartAt = Time.unscaledTime + 0.05f;
            _restartDeadline = Time.unscaledTime + 25f;
            _suppressCampaignUntil = Time.unscaledTime + 60f;
            ReplayPlugin.LogInfo("回放战斗结束: 循环回放 -> 准备在同一个关卡里再放一遍 (第 " + (_loopCount + 1) + " 遍)");
        }

        static bool DoRestartReplay()
        {
            // Fallback restart by reloading the level. TickReplayExit uses it only when
            // DoRestartMatch fails.
            if (_loopLevel == null || _loopEntry == null)
            {
                ReplayPlugin.LogWarning("循环回放: 没有记下这次回放的数据, 放弃重放");
                return false;
            }
            // The index is resolved in this order: the stored _loopIndex, a search in the current
            // campaign, then the private static level index. It stays -1 if all three fail.
            int index = _loopIndex;
            if (index < 0)
            {
                try { index = ReplayRuntime.FindIndexInCurrentCampaign(_loopLevel); } catch { }
            }
            if (index < 0)
            {
                try
                {
                    FieldInfo f = typeof(CampaignPlayerDataHolder).GetField("_LevelIndex", BF_STATIC);
                    if (f != null) index = (int)f.GetValue(null);
                }
                catch { }
            }

            // The pending replay is built before the load request, so SubstituteLayout finds it
            // when the reloaded level places its layouts.
            BuildLoopPending();
            // A time scale near zero, left over from the end-of-battle slow motion, is reset to 1
            // so the load and the next battle actually run.
            try { if (Time.timeScale < 0.05f) Time.timeScale = 1f; } catch { }
            try
            {
                TFBGames.InputService input = ServiceLocator.GetService<TFBGames.InputService>();
                if (input != null) input.ChangeToGameplay();
            }
            catch (Exception e) { ReplayPlugin.LogWarning("循环回放: 切换输入模式失败 " + e.Message); }
            // Curtains that are still closed are opened before the reload.
            try { TryOpenCurtains(); } catch { }

            try
            {
                TABSCampaignAsset campaign = null;
                try { campaign = CampaignPlayerDataHolder.SelectedCampaign; } catch { }
                bool inCampaign = false;
                if (campaign != null)
                {
                    try
                    {
                        TABSCampaignLevelAsset[] levels = campaign.LevelsInCampaign;
                        // Loading by index is used only when the index lies within the selected
                        // campaign's level array. Otherwise the level's MapAsset is loaded
                        // directly.
                        inCampaign = levels != null && index >= 0 && index < levels.Length;
                    }
                    catch { }
                }
                if (inCampaign)
                    CampaignPlayerDataHolder.LoadCampaignLevelWithIndex(index);
                else
                    TABSSceneManager.LoadMap(_loopLevel.MapAsset, true);

                // True means the load request was issued without throwing, not that the level has
                // arrived. Stage 2 of TickReplayExit waits for that.
                ReplayPlugin.LogInfo("循环回放: 已请求重新载入关卡 [" + ReplayRuntime.LevelName(_loopLevel) + "] 索引=" + index
                    + (inCampaign ? "(战役关)" : "(直接载入地图)") + " 录像 #" + _loopEntry.seq + " [" + _loopEntry.name + "] 第 " + _loopCount + " 遍");
                if (ReplayPlugin.Instance != null)
                    ReplayPlugin.Instance.ShowToast(Lang.T("回放结束 · 正在播放第 ", "Replay ended · playing run ") + _loopCount + Lang.T(" 遍", ""));
                return true;
            }
            catch (Exception e)
            {
                ReplayPlugin.LogError("循环回放: 重新载入关卡失败 " + e.Message);
                return false;
            }
        }

        static void BuildLoopPending()
        {
            // Prepares the next loop run: builds a PendingReplay from _loopEntry, puts the runtime
            // flags into "replay requested, not yet applied", arms the formation lock and
            // increments _loopCount. Callers must have checked that _loopLevel and _loopEntry are
            // non-null, because _loopEntry's fields are dereferenced below.
            string key = ReplayRuntime.LevelKey(_loopLevel);
            PendingReplay p = new PendingReplay();
            // Edit mode continues if any of the three flags is set. The one-shot _loopNextEditMode
            // is consumed here, and _editLoopActive carries the decision forward.
            bool edit = _loopNextEditMode || _editLoopActive || ReplayEditMode;
            _loopNextEditMode = false;
            _editLoopActive = edit;
            p.editMode = edit;
            // The edit target prefers the current _editSeq and otherwise uses the looping entry's
            // seq; zero if neither is known.
            p.editSeq = _editSeq > 0 ? _editSeq : (_loopEntry != null ? _loopEntry.seq : 0);
            p.levelKey = key;
            p.targetLevel = _loopLevel;
            // Null unit lists are replaced with empty lists, so the later resolution step gets a
            // list to work on.
            p.raw0 = _loopEntry.unitsTeam0 == null ? new List<ReplayUnitData>() : _loopEntry.unitsTeam0;
            p.raw1 = _loopEntry.unitsTeam1 == null ? new List<ReplayUnitData>() : _loopEntry.unitsTeam1;
            // Measured in game time (Time.time). After 300 s SubstituteLayout discards the request
            // instead of injecting it.
            p.expiresAt = Time.time + 300f;
            ReplayRuntime.Pending = p;
            ReplayRuntime.AppliedThisBattle = false;
            ReplayRuntime.ReplayLevelActive = true;
            BattleFromReplay = true;
            // Kept true during the transition, which keeps IsFormationLocked false and
            // TickCurtainGuard idle until AfterPlaceLayout clears it.
            ReplayBattleFinished = true;
            ReplaySafetyActive = false;
            ReplayEditMode = edit;
            if (!edit)
            {
                ClearEditMode();
                _hudEdit = false;
            }
            else
            {
                _hudEdit = true;
                if (_editSeq <= 0) _editSeq = _loopEntry.seq;
                if (string.IsNullOrEmpty(_editKey)) _editKey = key;
            }
            // The lock is armed here, but IsFormationLocked still returns false in edit mode and
            // while ReplayBattleFinished is set.
            _lockArm = true;
            _lockDiagDone = false;
            _weBlocked = false;
            _brush = null;
            _returnPending = false;
            _replayLevelHint = _loopLevel;
            _replayActiveSetAt = Time.unscaledTime;
            // Loads that finish inside this 8 s window are ignored by NoteSceneLoad, so the
            // replay's own reload does not wipe the state prepared here.
            _selfNavUntil = Time.unscaledTime + 8f;
            _suppressCampaignUntil = Time.unscaledTime + 60f;
            // Tells OnBeforeEnterPlacement that the coming placement reset belongs to the loop, so
            // it pins the level instead of clearing residue.
            _expectPlacementReset = true;
            _forceInjectTry = 0;
            _forceInjectAt = 0f;
            // Incremented last. After a fresh LoadReplay the count goes from 0 to 1, so the
            // messages that follow say run 1.
            _loopCount++;
        }

        static bool DoRestartMatch()
        {
            // Preferred restart, without reloading the scene. The order matters: build the pending
            // replay, clear the previous match-over flags, close the curtains over the reset,
            // remove the old units, then invoke RestartMatch. It returns false only when loop data
            // or the mode is missing, or when RestartMatch throws.
            if (_loopLevel == null || _loopEntry == null) return false;
            BaseGameMode mode = ReplayRuntime.GetCurrentGameMode();
            if (mode == null) return false;

            BuildLoopPending();
            ClearMatchFlags(mode);
            CurtainsClose(mode, Lang.T("回放结束", "Replay ended"), Lang.T("正在准备第 ", "Preparing run ") + _loopCount + Lang.T(" 遍", ""));
            // Old units are removed before the restart so they do not stay on the field next to
            // the re-injected formation.
            ClearBothTeams();
            try
            {
                InvokeRestartMatch(mode);
                ReplayPlugin.LogInfo("循环回放: 已在同一关卡里重新摆阵(不重载场景) 第 " + _loopCount + " 遍 · 录像 #" + _loopEntry.seq + " [" + _loopEntry.name + "]");
                if (ReplayPlugin.Instance != null)
                    ReplayPlugin.Instance.ShowToast(Lang.T("回放结束 · 正在准备第 ", "Replay ended · preparing run ") + _loopCount + Lang.T(" 遍", ""));
                return true;
            }
            catch (Exception e)
            {
                ReplayPlugin.LogWarning("循环回放: RestartMatch 失败 " + e.Message);
                return false;
            }
        }

        internal static void ClearBothTeams()
        {
            // ReplayBattleFinished is raised while clearing, which keeps IsFormationLocked false
            // during ClearRed and ClearBlue. Each side is cleared in its own try block, so a
            // failure on one side does not skip the other.
            try
            {
                PlacementUI pu = PlacementUI.Instance;
                if (pu == null)
                {
                    ReplayPlugin.LogWarning("清空双方失败: 拿不到 PlacementUI");
                    return;
                }
                bool wasFinished = ReplayBattleFinished;
                ReplayBattleFinished = true;
                try { pu.ClearRed(); }
                catch (Exception e) { ReplayPlugin.LogWarning("清空我方失败: " + e.Message); }
                try { pu.ClearBlue(); }
                catch (Exception e) { ReplayPlugin.LogWarning("清空敌方失败: " + e.Message); }
                // The previous value is restored only if injection has not completed in this
                // battle. If AppliedThisBattle is true, the flag stays true.
                if (!ReplayRuntime.AppliedThisBattle) ReplayBattleFinished = wasFinished;
                ReplayPlugin.LogInfo("循环回放: 已清空战场上的双方单位");
            }
            catch (Exception e)
            {
                ReplayPlugin.LogWarning("清空双方失败: " + e.Message);
            }
        }

        internal static bool TryForceInject()
        {
            PendingReplay p = ReplayRuntime.Pending;
            // Returns false when nothing is pending, injection already completed this battle, no
            // placement brush exists, or both teams are already marked applied.
            if (p == null || ReplayRuntime.AppliedThisBattle) return false;
            UnitPlacementBrush b = FindBrush();
            if (b == null) return false;
            try
            {
                // Raised for the placement calls. It is reset to false on the nothing-to-do and
                // failure paths. On success it stays true until AfterPlaceLayout clears it.
                ReplayBattleFinished = true;
                bool needRed = !p.team0Applied;
                bool needBlue = !p.team1Applied;
                if (!needRed && !needBlue)
                {
                    ReplayBattleFinished = false;
                    return false;
                }
                // Both sides are cleared only when both still need injection. If one side is
                // already applied, its units stay where they are.
                if (needRed && needBlue) ClearBothTeams();

                // 空阵型交给 PlaceLayout，实际单位由 SubstituteLayout 换成录像阵型
                TABSCampaignLevelAsset.TABSLayoutUnit[] empty = new TABSCampaignLevelAsset.TABSLayoutUnit[0];
                // Empty callback. Completion is handled by AfterPlaceLayout, which checks the
                // per-team applied flags.
                Action done = () => { };
                if (needRed) b.PlaceLayout(empty, Team.Red, done);
                if (needBlue) b.PlaceLayout(empty, Team.Blue, done);
                ReplayPlugin.LogInfo("循环回放: 游戏没有摆阵, 已主动补注入录像阵型" + (needRed ? " 我方" : "") + (needBlue ? " 敌方" : ""));
                return true;
            }
            catch (Exception e)
            {
                ReplayBattleFinished = false;
                ReplayPlugin.LogWarning("循环回放: 主动补注入失败 " + e.Message);
                return false;
            }
        }

        static void AbortLoopReplay(string why)
        {
            // Gives up looping and returns the level to a usable placement screen: loop and timing
            // state cleared, lock disarmed, match flags cleared, RestartMatch called, curtains
            // opened. ReplayBattleFinished stays true, so the formation lock stays off.
            ReplayPlugin.LogWarning("循环回放: 放弃 (" + why + ")");
            ReturnStage = 0;
            _returnPending = false;
            _returnDeadline = 0f;
            _restartAt = 0f;
            _restartDeadline = 0f;
            _restartTry = 0;
            _loopLevel = null;
            _loopEntry = null;
            _loopIndex = -1;
            ReplayBattleFinished = true;
            DisarmLock();
            try
            {
                // Marks the coming reset as ours, so OnBeforeEnterPlacement clears the match flags
                // and pins the level instead of wiping everything.
                _expectPlacementReset = true;
                BaseGameMode mode = ReplayRuntime.GetCurrentGameMode();
                if (mode != null)
                {
                    ClearMatchFlags(mode);
                    InvokeRestartMatch(mode);
                    CurtainsOpen(mode);
                    ReplayPlugin.LogInfo("循环回放: 已把这一关恢复成可操作的摆阵状态");
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("循环回放: 恢复摆阵失败 " + e.Message); }
            if (ReplayPlugin.Instance != null)
                ReplayPlugin.Instance.ShowToast(Lang.T("循环回放失败 · 已回到摆阵, 可以按 ESC 退出", "Loop replay failed · back to placement, press ESC to exit"));
        }

        internal static void MarkReturnAfterReplay()
        {
            // Registers a delayed loop restart. It is ignored while a restart is running or one is
            // already pending. TickReplayExit starts stage 1 once 0.5 s have passed and no dialog
            // is open.
            if (ReturnStage != 0) return;
            if (_returnPending) return;
            _returnPending = true;
            ReplayBattleFinished = true;
            _returnPendingAt = Time.unscaledTime + 0.5f;
            // During the next 30 s CampaignFlowSuppressed reports true, and the brush is
            // unblocked, since placement is no longer locked once the battle is over.
            _suppressCampaignUntil = Time.unscaledTime + 30f;
            try { if (_brush != null) _brush.UnblockPlacement(); } catch { }
            try { ReplayPlugin.LogInfo("回放战斗结束: 游戏自动载入下一关(AutoLoadNextLevel)=" + CampaignPlayerDataHolder.AutoLoadNextLevel); } catch { }
            ReplayPlugin.LogInfo("回放战斗结束: 已登记循环重放(0.5 秒后直接重摆同一场)");
        }

        static bool AnyAskOpen()
        {
            // Any exception while checking the dialog counts as "no dialog open".
            try { return ReplayPlugin.Instance != null && ReplayPlugin.Instance.IsAskOpen; }
            catch { return false; }
        }

        static void TryOpenCurtains()
        {
            // Works only in a game scene. Resources.FindObjectsOfTypeAll also returns inactive
            // objects, so every curtain controller found gets an OpenCurtains call, each in its
            // own try block.
            try
            {
                bool inGame = false;
                try { inGame = TABSSceneManager.IsInGameScene(); } catch { }
                if (!inGame) return;
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(VerticalCurtainController));
                if (all == null) return;
                for (int i = 0; i < all.Length; i++)
                {
                    VerticalCurtainController cc = all[i] as VerticalCurtainController;
                    if (cc == null) continue;
                    try { cc.OpenCurtains(); } catch { }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("打开幕布失败: " + e.Message); }
        }

        static void ResetReturnState()
        {
            // Ends any replay or return flow: return and polish state, lock, runtime flags, the
            // pending request, edit mode, loop data and the HUD. The cached brush and the
            // scene-tracking fields are left to ClearReplaySession.
            ReturnStage = 0;
            _returnPending = false;
            _returnCampaign = null;
            _returnRetried = false;
            _gridTryCount = 0;
            _polishCount = 0;
            _polishUntil = 0f;
            _polishNextAt = 0f;
            _polishReopen = 0;
            DisarmLock();
            ReplayRuntime.ReplayLevelActive = false;
            ReplayRuntime.AppliedThisBattle = false;
            ReplayRuntime.Pending = null;
            BattleFromReplay = false;
            ReplayBattleFinished = false;
            ReplaySafetyActive = false;
            ClearEditMode();
            _editLoopActive = false;
            _replayLevelHint = null;
            _replayCampaign = null;
            _suppressCampaignUntil = 0f;
            _loopLevel = null;
            _loopEntry = null;
            _loopIndex = -1;
            _loopCount = 0;
            _restartAt = 0f;
            _restartDeadline = 0f;
            _restartTry = 0;
            _expectPlacementReset = false;
            _forceInjectAt = 0f;
            _forceInjectTry = 0;
            _hudArm = false;
        }

        static void ClearReplaySession()
        {
            // ResetReturnState plus the cached brush and the loading and left-the-game trackers
            // used by TickReplayFlags.
            ResetReturnState();
            _brush = null;
            _sawLoading = false;
            _loadingWasOurs = false;
            _notInGameSince = 0f;
            _replayWasInGame = false;
        }

        internal static void NoteSceneLoad(string why)
        {
            // Decides whether replay state should survive a load this code did not start. Loads
            // inside our own 8 s window, loads during a restart or pending restart, and loads with
            // no replay flag set are ignored.
            if (Time.unscaledTime <= _selfNavUntil) return;
            if (ReturnStage != 0 || _returnPending) return;
            bool replayish = ReplayRuntime.ReplayLevelActive || BattleFromReplay || ReplayEditMode || _hudArm || ReplayRuntime.AppliedThisBattle;
            if (!replayish) return;

            // A reload with nothing queued is plain play, so all replay state is dropped.
            if (ReplayRuntime.Pending == null)
            {
                ReplayPlugin.LogInfo("检测到外部重新载入关卡(" + why + "): 无排队回放请求, 清除回放状态, 按正常关卡处理");
                ClearNormalResidue();
                return;
            }

            // While a loop is known, a reload of the same level, matched by reference or by
            // LevelKey, rebuilds the pending replay through ExpectReinject. A different level ends
            // the replay state.
            if (_loopEntry != null && _loopLevel != null && ReturnStage == 0 && !_returnPending)
            {
                TABSCampaignLevelAsset cur = null;
                try { cur = CampaignPlayerDataHolder.GetCurrentLevel(); } catch { }
                bool same = false;
                if (cur != null && ReferenceEquals(cur, _loopLevel)) same = true;
                if (!same && cur != null)
                {
                    try { same = ReplayRuntime.LevelKey(cur) == ReplayRuntime.LevelKey(_loopLevel); } catch { }
                }
                if (!same)
                {
                    ReplayPlugin.LogInfo("检测到载入的是另一关, 断掉上一条回放状态, 按正常关卡处理");
                    ClearNormalResidue();
                    return;
                }
                ExpectReinject(why);
                return;
            }

            // A pending request without loop data does not survive an outside reload.
            ReplayPlugin.LogInfo("检测到外部重新载入关卡(" + why + "): 清除回放状态, 按正常关卡处理");
            ClearNormalResidue();
        }

        static void ExpectReinject(string why)
        {
            // Re-queues the looping entry after an outside reload of the same level. Unlike
            // BuildLoopPending it leaves _loopCount, the edit-loop flag and the self-navigation
            // window unchanged, and it clears ReplayBattleFinished so the lock applies at once.
            // Any exception ends the session.
            try
            {
                string[] keys = ReplayRuntime.LevelKeys(_loopLevel);
                PendingReplay p = new PendingReplay();
                p.editMode = ReplayEditMode;
                p.editSeq = _editSeq;
                // The target key is the first entry of LevelKeys, or null when there is none, in
                // which case only the level reference can match in SubstituteLayout.
                p.levelKey = keys != null && keys.Length > 0 ? keys[0] : null;
                p.targetLevel = _loopLevel;
                p.raw0 = _loopEntry.unitsTeam0 == null ? new List<ReplayUnitData>() : _loopEntry.unitsTeam0;
                p.raw1 = _loopEntry.unitsTeam1 == null ? new List<ReplayUnitData>() : _loopEntry.unitsTeam1;
                p.expiresAt = Time.time + 300f;
                ReplayRuntime.Pending = p;
                ReplayRuntime.ReplayLevelActive = true;
                ReplayBattleFinished = false;
                _lockArm = true;
                _lockDiagDone = false;
                _brush = null;
                EnsureEditMode();
                ReplayPlugin.LogInfo("关卡被重新载入(" + why + "): 仍在回放中, 重新注入录像阵型并保持阵型锁定");
            }
            catch (Exception e)
            {
                ReplayPlugin.LogWarning("重新注入回放阵型失败: " + e.Message);
                ClearReplaySession();
            }
        }

        static void DisarmLock()
        {
            // Disarms the lock and calls UnblockPlacement on the cached brush, whether or not this
            // code blocked it, then resets _weBlocked.
            _lockArm = false;
            if (_weBlocked)
            {
                try { if (_brush != null) _brush.UnblockPlacement(); } catch { }
                _weBlocked = false;
            }
            try { if (_brush != null) _brush.UnblockPlacement(); } catch { }
        }

        internal static bool InReplayReturnFlow()
        {
            // True while a replay battle is running or a loop restart is pending or in progress.
            return BattleFromReplay || ReturnStage != 0 || _returnPending;
        }

        internal static bool HudArmed
        {
            get { return _hudArm; }
        }

        internal static bool ReplayHudShouldShow()
        {
            // The HUD shows only when it is armed, a game scene is open and no load is running,
            // and at least one replay flag or a pending request exists. Exceptions count as "not
            // in game" and "not loading".
            if (!_hudArm) return false;
            bool inGame = false;
            try { inGame = TABSSceneManager.IsInGameScene(); } catch { }
            if (!inGame) return false;
            bool loading = false;
            try { loading = TABSSceneManager.IsLoading; } catch { }
            if (loading) return false;
            return ReplayRuntime.ReplayLevelActive || BattleFromReplay || ReplayEditMode || ReplayRuntime.AppliedThisBattle || ReplayRuntime.Pending != null;
        }

        internal static bool CampaignFlowSuppressed()
        {
            // Reports true during the replay return flow and for the rest of the suppression
            // window, even after the flow has ended.
            return InReplayReturnFlow() || Time.unscaledTime < _suppressCampaignUntil;
        }

        // ------------------------------------------------ 主菜单 / 关卡页 UI

        static void CheckReturnFields()
        {
            // Both MainMenuStateHandler fields are resolved once. A missing field stays null for
            // the lifetime of the process.
            if (_returnFieldsChecked) return;
            _returnFieldsChecked = true;
            Type t = typeof(MainMenuStateHandler);
            _levelSelectField = t.GetField("campaignLevelSelectUI", BF_ALL);
            _menuStateField = t.GetField("m_CurrentMenuState", BF_ALL);
        }

        static bool LevelSelectUIReady(MainMenuStateHandler handler)
        {
            CheckReturnFields();
            if (handler == null) return false;
            // A missing field counts as ready, so callers are not blocked when the member cannot
            // be found.
            if (_levelSelectField == null) return true;
            object v = _levelSelectField.GetValue(handler);
            return v != null;
        }

        static int ReadMenuState(MainMenuStateHandler handler)
        {
            CheckReturnFields();
            // Returns the menu enum as an int, or -1 when the handler, the field or its value is
            // missing, or the value cannot be converted.
            if (handler == null) return -1;
            if (_menuStateField == null) return -1;
            object v = _menuStateField.GetValue(handler);
            if (v == null) return -1;
            try { return Convert.ToInt32(v); }
            catch { return -1; }
        }

        static void CheckLevelSelectionFields()
        {
            // LevelSelection is looked up by name in the game assembly, and levelType comes from
            // its base class. Only a missing type or a missing LoadCampaign is recorded as an
            // error; other members just stay null.
            if (_lsFieldsChecked) return;
            _lsFieldsChecked = true;
            try
            {
                _lsType = typeof(MainMenuStateHandler).Assembly.GetType("LevelSelection", false, false);
                if (_lsType == null)
                {
                    _lsFieldError = "找不到 LevelSelection 类型";
                    return;
                }
                _lsSelLevelField = _lsType.GetField("m_SelectedCampaignLevel", BF_ALL);
                _lsSelCellField = _lsType.GetField("m_SelectedCampaignUICell", BF_ALL);
                Type baseType = _lsType.BaseType;
                if (baseType != null) _levelTypeField = baseType.GetField("levelType", BF_ALL);
                _lsLoadCampaign = _lsType.GetMethod("LoadCampaign", BF_ALL);
                // Populate is resolved by its (int) signature only.
                _lsPopulate = _lsType.GetMethod("Populate", BF_ALL, null, new Type[] { typeof(int) }, null);
                _lsOnCampaignClicked = _lsType.GetMethod("OnCampaignClicked", BF_ALL);
                if (_lsLoadCampaign == null) _lsFieldError = "LoadCampaign 反射失败";
                _lsStateManagerField = _lsType.GetField("m_stateManager", BF_ALL);
            }
            catch (Exception e) { _lsFieldError = e.Message; }
        }

        static void CheckStateManagerFields()
        {
            // Looks up the state-manager types by full name once. A missing type records an error
            // and leaves _ismOpen null, which makes OpenLevelPageViaStateManager return false.
            if (_ismChecked) return;
            _ismChecked = true;
            try
            {
                Assembly asm = typeof(MainMenuStateHandler).Assembly;
                _ismType = asm.GetType("UIStateManager.InterfaceStateManager", false, false);
                Type uiComp = asm.GetType("GamepadUI.StateManager.Core.UIComponent", false, false);
                if (_ismType == null) { _ismError = "找不到 InterfaceStateManager"; return; }
                if (uiComp == null) { _ismError = "找不到 UIComponent"; return; }
                _uiCompStateManagerField = uiComp.GetField("stateManager", BF_ALL);
                _ismOpen = _ismType.GetMethod("OpenUIComponent", BF_ALL, null, new Type[] { uiComp, typeof(bool) }, null);
                if (_ismOpen == null) _ismError = "OpenUIComponent 反射失败";
            }
            catch (Exception e) { _ismError = e.Message; }
        }

        static Component FindInterfaceStateManager(Component ls)
        {
            // Order of lookup: the page's own m_stateManager, the stateManager inherited from
            // UIComponent, then the first active InterfaceStateManager in the loaded scenes.
            CheckStateManagerFields();
            if (_ismType == null) return null;
            try
            {
                if (ls != null)
                {
                    if (_lsStateManagerField != null)
                    {
                        Component own = _lsStateManagerField.GetValue(ls) as Component;
                        if (own != null) return own;
                    }
                    if (_uiCompStateManagerField != null)
                    {
                        Component inherited = _uiCompStateManagerField.GetValue(ls) as Component;
                        if (inherited != null) return inherited;
                    }
                }
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(_ismType);
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Component c = all[i] as Component;
                        if (c != null && c.gameObject.activeInHierarchy) return c;
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 找状态栈管理器失败 " + e.Message); }
            return null;
        }

        static bool OpenLevelPageViaStateManager(Component ls)
        {
            // Asks the state manager to open the LevelSelection component with a second argument
            // of false. It counts as success only when the call returns the bool true.
            if (ls == null) return false;
            CheckStateManagerFields();
            if (_ismOpen == null) return false;
            Component mgr = FindInterfaceStateManager(ls);
            if (mgr == null)
            {
                ReplayPlugin.LogWarning("返回关卡界面: 找不到 InterfaceStateManager (" + (_ismError == null ? "无错误信息" : _ismError) + ")");
                return false;
            }
            try
            {
                object r = _ismOpen.Invoke(mgr, new object[] { ls, false });
                bool ok = r is bool && (bool)r;
                ReplayPlugin.LogInfo("返回关卡界面: 状态栈开页=" + ok);
                return ok;
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the invoked method in
                // TargetInvocationException, so the inner exception's message is logged when there
                // is one.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                ReplayPlugin.LogWarning("返回关卡界面: 状态栈开页异常 " + inner.Message);
                return false;
            }
        }

        static Component FindLevelSelection()
        {
            // Preference: an active instance in the MainMenu scene, then the first active instance
            // anywhere, then the first inactive one. Inactive objects are candidates because
            // FindObjectsOfTypeAll includes them.
            CheckLevelSelectionFields();
            if (_lsType == null) return null;
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(_lsType);
                if (all == null) return null;
                Component firstActive = null;
                Component firstInactive = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i] as Component;
                    if (c == null) continue;
                    bool active = c.gameObject.activeInHierarchy;
                    string scene = "";
                    try { scene = c.gameObject.scene.name; } catch { }
                    if (active && scene == "MainMenu") return c;
                    if (active) { if (firstActive == null) firstActive = c; }
                    else if (firstInactive == null) firstInactive = c;
                }
                if (firstActive != null) return firstActive;
                return firstInactive;
            }
            catch { return null; }
        }

        internal static int CountActiveLevelCells()
        {
            // Counts the level cells that are active in the hierarchy; 0 on error.
            // TickReturnPolish reads 0 as "the grid was emptied".
            int n = 0;
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(CampaignSelectedCellUI));
                if (all == null) return 0;
                for (int i = 0; i < all.Length; i++)
                {
                    CampaignSelectedCellUI cell = all[i] as CampaignSelectedCellUI;
                    if (cell != null && cell.gameObject.activeInHierarchy) n++;
                }
            }
            catch { }
            return n;
        }

        static CampaignPlayCellUI FindCampaignCell(TABSCampaignAsset campaign)
        {
            // Finds the campaign cell that shows the given campaign, preferring an active cell and
            // falling back to the first inactive match.
            if (campaign == null) return null;
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(CampaignPlayCellUI));
                if (all == null) return null;
                CampaignPlayCellUI fallback = null;
                for (int i = 0; i < all.Length; i++)
                {
                    CampaignPlayCellUI cell = all[i] as CampaignPlayCellUI;
                    if (cell == null) continue;
                    TABSCampaignAsset cur = null;
                    try { cur = cell.CurrentCampaign; } catch { }
                    if (cur == null || cur != campaign) continue;
                    if (cell.gameObject.activeInHierarchy) return cell;
                    if (fallback == null) fallback = cell;
                }
                return fallback;
            }
            catch { return null; }
        }

        static void EnsurePageVisible(Component c)
        {
            try
            {
                // Walks up from the component itself, activating each inactive object, until the
                // component is active in the hierarchy, for at most 12 levels. Example: page and
                // parent both inactive; the first step activates the page, the second the parent,
                // and the loop stops.
                if (c == null) return;
                Transform t = c.transform;
                for (int i = 0; t != null && !c.gameObject.activeInHierarchy && i < 12; t = t.parent, i++)
                {
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 激活关卡页失败 " + e.Message); }
        }

        static void CheckMainMenuUIFields()
        {
            // MainMenuUIHandler members are resolved once. A missing type leaves every field null,
            // and ShowMenuLevelPage then reports failure.
            if (_mmChecked) return;
            _mmChecked = true;
            try
            {
                Assembly asm = typeof(MainMenuStateHandler).Assembly;
                _mmType = asm.GetType("MainMenuUIHandler", false, false);
                if (_mmType == null) return;
                _mmStatesField = _mmType.GetField("menuStates", BF_ALL);
                _mmCurField = _mmType.GetField("<currentMenuState>k__BackingField", BF_ALL);
                _mmStateHandlerField = _mmType.GetField("stateHandler", BF_ALL);
                // Only the parameterless Toggle overload is used.
                _mmToggle = _mmType.GetMethod("Toggle", BF_ALL, null, Type.EmptyTypes, null);
            }
            catch (Exception e) { ReplayPlugin.LogWarning("主菜单翻页反射失败: " + e.Message); }
        }

        static Component FindMainMenuUIHandler()
        {
            // Preference: an active handler in the MainMenu scene, then any active handler, then
            // any instance at all, even an inactive one.
            CheckMainMenuUIFields();
            if (_mmType == null) return null;
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(_mmType);
                if (all == null) return null;
                Component firstActive = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i] as Component;
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    string scene = "";
                    try { scene = c.gameObject.scene.name; } catch { }
                    if (scene == "MainMenu") return c;
                    if (firstActive == null) firstActive = c;
                }
                if (firstActive != null) return firstActive;
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i] as Component;
                    if (c != null) return c;
                }
            }
            catch { }
            return null;
        }

        static MainMenuStateHandler FindLiveMenuStateHandler()
        {
            // Uses the singleton when it exists. Otherwise it takes the first active instance
            // found, then the first inactive one.
            try
            {
                MainMenuStateHandler inst = MainMenuStateHandler.Instance;
                if (inst != null) return inst;
            }
            catch { }
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(MainMenuStateHandler));
                if (all == null) return null;
                MainMenuStateHandler fallback = null;
                for (int i = 0; i < all.Length; i++)
                {
                    MainMenuStateHandler h = all[i] as MainMenuStateHandler;
                    if (h == null) continue;
                    bool active = false;
                    try { active = h.gameObject.activeInHierarchy; } catch { }
                    if (active) return h;
                    if (fallback == null) fallback = h;
                }
                return fallback;
            }
            catch { }
            return null;
        }

        static bool ShowMenuLevelPage()
        {
            // Switches the menu to the level-selection page by writing the state directly and then
            // calling Toggle. It returns true once a handler and the needed fields were found,
            // even if some of the later writes failed.
            CheckMainMenuUIFields();
            Component handler = FindMainMenuUIHandler();
            if (handler == null || _mmType == null || _mmStatesField == null || _mmCurField == null)
            {
                ReplayPlugin.LogWarning("返回关卡界面: 找不到 MainMenuUIHandler, 无法切页");
                return false;
            }

            object target = null;
            bool logged = false;
            try
            {
                Array states = _mmStatesField.GetValue(handler) as Array;
                if (states != null && states.Length > 0)
                {
                    for (int i = 0; i < states.Length; i++)
                    {
                        object st = states.GetValue(i);
                        if (st == null) continue;
                        FieldInfo outField = st.GetType().GetField("levelSelectIsOut", BF_ALL);
                        if (outField == null) continue;
                        object isOut = outField.GetValue(st);
                        FieldInfo stateField = st.GetType().GetField("state", BF_ALL);
                        object stateVal = stateField == null ? null : stateField.GetValue(st);
                        // Only the first entry that has a levelSelectIsOut field is logged, which
                        // keeps the log to one line.
                        if (!logged)
                        {
                            logged = true;
                            ReplayPlugin.LogInfo("返回关卡界面: 菜单状态项[" + i + "] state=" + stateVal + " levelSelectIsOut=" + isOut);
                        }
                        // The first entry with levelSelectIsOut true and a non-null state becomes
                        // the target. Later matches are ignored.
                        if (target == null && isOut is bool && (bool)isOut && stateVal != null) target = stateVal;
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 读 menuStates 失败 " + e.Message); }

            if (target == null)
            {
                Type ft = _mmCurField.FieldType;
                if (ft == null || !ft.IsEnum) return false;
                // With no matching entry, the enum value 2 of the field's type is used. A non-enum
                // field makes the method give up.
                target = Enum.ToObject(ft, 2);
            }

            MainMenuStateHandler live = FindLiveMenuStateHandler();
            if (live != null)
            {
                CheckReturnFields();
                // The same state is written into MainMenuStateHandler, so both menu objects agree,
                // and a missing stateHandler reference on the UI handler is filled with the live
                // handler.
                try { if (_menuStateField != null) _menuStateField.SetValue(live, target); }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 写 m_CurrentMenuState 失败 " + e.Message); }
                if (_mmStateHandlerField != null)
                {
                    try
                    {
                        MainMenuStateHandler cur = _mmStateHandlerField.GetValue(handler) as MainMenuStateHandler;
                        if (cur == null) _mmStateHandlerField.SetValue(handler, live);
                    }
                    catch { }
                }
            }

            // The UI handler's state is written even when no live state handler was found.
            try { _mmCurField.SetValue(handler, target); } catch { }
            if (_mmToggle != null)
            {
                try { _mmToggle.Invoke(handler, null); }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: Toggle 失败 " + e.Message); }
            }
            ReplayPlugin.LogInfo("返回关卡界面: 菜单状态机已切到关卡页 状态=" + target + " (stateHandler=" + (live != null ? "有" : "空") + ")");
            return true;
        }

        static void EnsureMenuInputAlive()
        {
            // Acts only in the main menu scene. It makes three repairs: input service back to UI
            // mode, EventSystem and its input modules enabled, and the CanvasGroups above the
            // level page made clickable.
            bool inMenu = false;
            try { inMenu = TABSSceneManager.IsInMainMenuScene(); } catch { }
            if (!inMenu) return;

            // 输入服务切回 UI 模式
            try
            {
                Type svcType = typeof(MainMenuStateHandler).Assembly.GetType("TFBGames.InputService", false, false);
                if (svcType != null)
                {
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(svcType);
                    if (all != null && all.Length > 0)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            Component svc = all[i] as Component;
                            if (svc == null || !svc.gameObject.activeInHierarchy) continue;
                            bool inUi = false;
                            try
                            {
                                PropertyInfo p = svcType.GetProperty("CurrentState", BF_ALL);
                                if (p != null)
                                {
                                    object v = p.GetValue(svc, null);
                                    // ChangeToUI is called only when CurrentState does not convert
                                    // to 1. ResetStateCounter is called in either case.
                                    if (v != null) inUi = Convert.ToInt32(v) == 1;
                                }
                            }
                            catch { }
                            if (!inUi)
                            {
                                MethodInfo toUi = svcType.GetMethod("ChangeToUI", BF_ALL);
                                if (toUi != null) toUi.Invoke(svc, null);
                            }
                            MethodInfo reset = svcType.GetMethod("ResetStateCounter", BF_ALL);
                            if (reset != null) reset.Invoke(svc, null);
                            // Only the first active input service is handled.
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 切 UI 输入模式失败 " + e.Message); }

            // EventSystem 和输入模块都要开着
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null)
                {
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(EventSystem));
                    if (all != null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            EventSystem candidate = all[i] as EventSystem;
                            if (candidate != null && candidate.gameObject.activeInHierarchy) { es = candidate; break; }
                        }
                    }
                }
                if (es != null)
                {
                    if (!es.enabled) es.enabled = true;
                    if (!es.gameObject.activeInHierarchy) es.gameObject.SetActive(true);
                    // BaseInputModule is looked up by name, and every module on the EventSystem's
                    // object is enabled.
                    Type moduleType = typeof(EventSystem).Assembly.GetType("UnityEngine.EventSystems.BaseInputModule");
                    if (moduleType != null)
                    {
                        Component[] modules = es.GetComponents(moduleType);
                        if (modules != null)
                        {
                            for (int i = 0; i < modules.Length; i++)
                            {
                                Behaviour m = modules[i] as Behaviour;
                                if (m != null && !m.enabled) m.enabled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 恢复 EventSystem 失败 " + e.Message); }

            // 关卡页及其上层的 CanvasGroup 放开点击
            try
            {
                Component ls = FindLevelSelection();
                if (ls != null)
                {
                    if (!ls.gameObject.activeInHierarchy) EnsurePageVisible(ls);
                    Transform t = ls.transform;
                    // Checks the page and up to nine ancestors, ten levels in all, and forces each
                    // CanvasGroup there to be interactable and to block raycasts.
                    for (int i = 0; t != null && i < 10; t = t.parent, i++)
                    {
                        CanvasGroup cg = t.GetComponent<CanvasGroup>();
                        if (cg == null) continue;
                        if (!cg.interactable) cg.interactable = true;
                        if (!cg.blocksRaycasts) cg.blocksRaycasts = true;
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 打开关卡页点击通道失败 " + e.Message); }
        }

        static string MenuInputDiag()
        {
            // Builds a one-line diagnostic. Each probe has its own try block, so one failure does
            // not drop the other parts.
            StringBuilder sb = new StringBuilder();
            try
            {
                EventSystem es = EventSystem.current;
                sb.Append("EventSystem=" + (es == null ? "无" : es.enabled ? "活" : "关"));
            }
            catch { sb.Append("EventSystem=读不到"); }

            try
            {
                Type svcType = typeof(MainMenuStateHandler).Assembly.GetType("TFBGames.InputService", false, false);
                if (svcType != null)
                {
                    UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(svcType);
                    for (int i = 0; all != null && i < all.Length; i++)
                    {
                        Component svc = all[i] as Component;
                        if (svc == null || !svc.gameObject.activeInHierarchy) continue;
                        PropertyInfo p = svcType.GetProperty("CurrentState", BF_ALL);
                        object v = p == null ? null : p.GetValue(svc, null);
                        sb.Append(" 输入模式=" + (v == null ? "?" : v.ToString()));
                        break;
                    }
                }
            }
            catch { sb.Append(" 输入模式=读不到"); }

            try { sb.Append(" 时间缩放=" + Time.timeScale.ToString("0.00")); } catch { }
            sb.Append(" 关卡格子=" + CountActiveLevelCells());

            try
            {
                Component ls = FindLevelSelection();
                sb.Append(" 关卡页=" + (ls == null ? "无" : ls.gameObject.activeInHierarchy ? "激活" : "关着"));
                if (ls != null)
                {
                    CanvasGroup cg = ls.GetComponent<CanvasGroup>();
                    if (cg != null)
                        sb.Append("(alpha=" + cg.alpha.ToString("0.00") + ",可点=" + cg.interactable + ",挡射线=" + cg.blocksRaycasts + ")");
                }
            }
            catch { }

            try { sb.Append(StateManagerDiag()); } catch { }
            return sb.ToString();
        }

        static string StateManagerDiag()
        {
            // Reads the state manager's currentState and that state's Component field, reporting
            // the type and object name of the page on top of the stack.
            CheckStateManagerFields();
            Component mgr = null;
            try { mgr = FindInterfaceStateManager(FindLevelSelection()); } catch { }
            if (mgr == null) return " 状态栈=无";
            try
            {
                FieldInfo curField = _ismType.GetField("currentState", BF_ALL);
                object cur = curField == null ? null : curField.GetValue(mgr);
                if (cur == null) return " 状态栈页面=空";
                FieldInfo compField = cur.GetType().GetField("Component", BF_ALL);
                object comp = compField == null ? null : compField.GetValue(cur);
                if (comp is Component)
                {
                    Component c = (Component)comp;
                    return " 状态栈页面=" + c.GetType().Name + "@" + c.gameObject.name;
                }
                return " 状态栈页面=?";
            }
            catch { return " 状态栈=读不到"; }
        }

        // ------------------------------------------------ 自检

        internal static Component TestOpenCampaignList()
        {
            // Self-test: makes the page visible, sets levelType to enum value 1, opens the page
            // and calls Populate with 0.
            CheckLevelSelectionFields();
            Component ls = FindLevelSelection();
            if (ls == null) return null;
            try
            {
                EnsurePageVisible(ls);
                if (_levelTypeField != null) _levelTypeField.SetValue(ls, Enum.ToObject(_levelTypeField.FieldType, 1));
                MethodInfo open = ls.GetType().GetMethod("OpenPage", BF_ALL);
                if (open != null) open.Invoke(ls, null);
                if (_lsPopulate != null) _lsPopulate.Invoke(ls, new object[] { 0 });
            }
            catch (Exception e) { ReplayPlugin.LogWarning("自检: 打开战役列表失败 " + e.Message); }
            return ls;
        }

        internal static bool TestOpenCampaignGrid(TABSCampaignAsset camp)
        {
            // Non-aggressive variant: no menu paging, no simulated click and no second populate.
            return OpenCampaignGrid(camp, false);
        }

        internal static bool TestOpenGridWithoutCell(TABSCampaignAsset camp)
        {
            // Sets the selected campaign but a null selected cell, then opens with levelType 2.
            // This tests whether the grid builds without a campaign cell.
            CheckLevelSelectionFields();
            Component ls = FindLevelSelection();
            if (ls == null || camp == null) return false;
            try
            {
                EnsurePageVisible(ls);
                if (_lsSelLevelField != null) _lsSelLevelField.SetValue(ls, camp);
                if (_lsSelCellField != null) _lsSelCellField.SetValue(ls, null);
                if (_levelTypeField != null) _levelTypeField.SetValue(ls, Enum.ToObject(_levelTypeField.FieldType, 2));
                MethodInfo open = ls.GetType().GetMethod("OpenPage", BF_ALL);
                if (open != null) open.Invoke(ls, null);
                if (_lsPopulate != null) _lsPopulate.Invoke(ls, new object[] { 0 });
                return true;
            }
            catch (Exception e) { ReplayPlugin.LogWarning("自检: 无格子方式打开失败 " + e.Message); }
            return false;
        }

        internal static Component TestFindLevelSelection()
        {
            return FindLevelSelection();
        }

        internal static bool SelfTestOpenLevelPage(TABSCampaignAsset camp)
        {
            // Reports success only if both the menu paging and the grid opening worked.
            // EnsureMenuInputAlive runs in every case.
            bool paged = false;
            try { paged = ShowMenuLevelPage(); } catch { }
            bool opened = OpenCampaignGrid(camp, false);
            EnsureMenuInputAlive();
            if (paged) return opened;
            return false;
        }

        internal static string SelfTestInputProbe()
        {
            // Raycasts at five screen points: the center, 35% and 65% across, and 32% and 68%
            // down. For each hit it checks up to 12 ancestors for a level cell or a Selectable.
            // Example at 1920x1080: (960,540), (672,540), (1248,540), (960,345.6), (960,734.4).
            string s = MenuInputDiag();
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null) return s + " 射线=无EventSystem";
                PointerEventData ped = new PointerEventData(es);
                int total = 0, onCell = 0, onButton = 0;
                float[] fx = { 0.5f, 0.35f, 0.65f, 0.5f, 0.5f };
                float[] fy = { 0.5f, 0.5f, 0.5f, 0.32f, 0.68f };
                for (int i = 0; i < fx.Length; i++)
                {
                    ped.position = new Vector2(Screen.width * fx[i], Screen.height * fy[i]);
                    List<RaycastResult> hits = new List<RaycastResult>();
                    es.RaycastAll(ped, hits);
                    total += hits.Count;
                    string topName = hits.Count != 0 ? hits[0].gameObject.name : "无";
                    s = s + " [" + i + "](" + fx[i] + "," + fy[i] + ")=" + hits.Count + ":" + topName;
                    for (int j = 0; j < hits.Count; j++)
                    {
                        Transform t = hits[j].gameObject.transform;
                        bool cell = false, button = false;
                        for (int k = 0; t != null && k < 12; t = t.parent, k++)
                        {
                            if (!cell && t.GetComponent<CampaignSelectedCellUI>() != null) cell = true;
                            if (!button && t.GetComponent<Selectable>() != null) button = true;
                        }
                        if (cell) onCell++;
                        if (button) onButton++;
                    }
                }
                s = s + " 合计命中=" + total + " 含关卡格子=" + onCell + " 含按钮=" + onButton;
            }
            catch (Exception e) { s = s + " 射线异常:" + e.Message; }
            return s;
        }

        internal static TABSCampaignAsset PickAnyCampaignForTest()
        {
            try
            {
                // Sources in order: the data holder, the menu handler, then the first campaign in
                // LevelSelection's lists, scanned in the order of the names array.
                if (CampaignPlayerDataHolder.SelectedCampaign != null) return CampaignPlayerDataHolder.SelectedCampaign;
            }
            catch { }
            try
            {
                MainMenuStateHandler h = MainMenuStateHandler.Instance;
                if (h != null && h.SelectedCampaign != null) return h.SelectedCampaign;
            }
            catch { }

            Component ls = FindLevelSelection();
            if (ls != null && _lsType != null)
            {
                string[] names = { "availableCampaigns", "m_LandfallCampaigns", "m_LoadedCustomCampaigns", "m_LoadedLocalCustomCampaigns" };
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        FieldInfo f = _lsType.GetField(names[i], BF_ALL);
                        if (f == null) continue;
                        object v = f.GetValue(ls);
                        if (v == null) continue;
                        IList list = v as IList;
                        if (list != null)
                        {
                            for (int j = 0; j < list.Count; j++)
                            {
                                TABSCampaignAsset c = list[j] as TABSCampaignAsset;
                                if (c != null) return c;
                            }
                            continue;
                        }
                        Array arr = v as Array;
                        if (arr != null && arr.Length > 0)
                        {
                            TABSCampaignAsset c = arr.GetValue(0) as TABSCampaignAsset;
                            if (c != null) return c;
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        static List<TABSCampaignAsset> ListCampaigns()
        {
            // Union of all LevelSelection campaign lists in field order without duplicates. It is
            // empty when the page or its type cannot be found.
            List<TABSCampaignAsset> result = new List<TABSCampaignAsset>();
            try
            {
                Component ls = FindLevelSelection();
                if (ls == null || _lsType == null) return result;
                string[] names = { "availableCampaigns", "m_LandfallCampaigns", "m_LoadedCustomCampaigns", "m_LoadedLocalCustomCampaigns" };
                for (int i = 0; i < names.Length; i++)
                {
                    try
                    {
                        FieldInfo f = _lsType.GetField(names[i], BF_ALL);
                        if (f == null) continue;
                        object v = f.GetValue(ls);
                        if (v == null) continue;
                        IList list = v as IList;
                        if (list != null)
                        {
                            for (int j = 0; j < list.Count; j++)
                            {
                                TABSCampaignAsset c = list[j] as TABSCampaignAsset;
                                if (c != null && !result.Contains(c)) result.Add(c);
                            }
                            continue;
                        }
                        Array arr = v as Array;
                        if (arr != null)
                        {
                            for (int j = 0; j < arr.Length; j++)
                            {
                                TABSCampaignAsset c = arr.GetValue(j) as TABSCampaignAsset;
                                if (c != null && !result.Contains(c)) result.Add(c);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        static TABSCampaignAsset FindOwningCampaign(TABSCampaignLevelAsset level)
        {
            // A campaign owns the level if one of its levels is the same object or has the same
            // LevelKey. LevelsInCampaign is read by reflection for each campaign.
            if (level == null) return null;
            List<TABSCampaignAsset> campaigns = ListCampaigns();
            string key = null;
            try { key = ReplayRuntime.LevelKey(level); } catch { }
            for (int i = 0; i < campaigns.Count; i++)
            {
                TABSCampaignAsset camp = campaigns[i];
                if (camp == null) continue;
                TABSCampaignLevelAsset[] levels = null;
                try
                {
                    PropertyInfo p = typeof(TABSCampaignAsset).GetProperty("LevelsInCampaign", BF_ALL);
                    if (p != null) levels = p.GetValue(camp, null) as TABSCampaignLevelAsset[];
                }
                catch { }
                if (levels == null) continue;
                for (int j = 0; j < levels.Length; j++)
                {
                    if (levels[j] == null) continue;
                    if (levels[j] == level) return camp;
                    if (!string.IsNullOrEmpty(key))
                    {
                        string k = null;
                        try { k = ReplayRuntime.LevelKey(levels[j]); } catch { }
                        if (k != null && k == key) return camp;
                    }
                }
            }
            return null;
        }

        static TABSCampaignAsset ResolveReturnCampaign()
        {
            // Priority: explicit return campaign, replay campaign, owner of the replayed level,
            // campaign with the remembered name, then the data holder and the menu handler.
            if (_returnCampaign != null) return _returnCampaign;
            if (_replayCampaign != null) return _replayCampaign;
            if (_replayLevelHint != null)
            {
                TABSCampaignAsset owner = null;
                try { owner = FindOwningCampaign(_replayLevelHint); } catch { }
                if (owner != null) return owner;
            }
            if (!string.IsNullOrEmpty(_replayCampaignName))
            {
                List<TABSCampaignAsset> campaigns = ListCampaigns();
                for (int i = 0; i < campaigns.Count; i++)
                {
                    if (campaigns[i] != null && campaigns[i].name == _replayCampaignName) return campaigns[i];
                }
            }
            try
            {
                if (CampaignPlayerDataHolder.SelectedCampaign != null) return CampaignPlayerDataHolder.SelectedCampaign;
            }
            catch { }
            try
            {
                MainMenuStateHandler h = MainMenuStateHandler.Instance;
                if (h != null && h.SelectedCampaign != null) return h.SelectedCampaign;
            }
            catch { }
            return null;
        }

        static bool InMenuLoose()
        {
            // True in the main menu scene, or whenever an active LevelSelection exists, even
            // outside that scene.
            bool inMenu = false;
            try { inMenu = TABSSceneManager.IsInMainMenuScene(); } catch { }
            if (inMenu) return true;
            Component ls = FindLevelSelection();
            return ls != null && ls.gameObject.activeInHierarchy;
        }

        static bool OpenCampaignGrid(TABSCampaignAsset campaign, bool aggressive)
        {
            // Tries several routes to bring up the level grid for a campaign. The result means at
            // least one route ran without throwing, not that the grid is visible. Aggressive mode
            // adds menu paging, a simulated campaign click and a second populate.
            bool any = false;
            CheckLevelSelectionFields();
            Component ls = FindLevelSelection();
            CampaignPlayCellUI cell = FindCampaignCell(campaign);

            MainMenuStateHandler handler = MainMenuStateHandler.Instance;
            if (handler != null)
            {
                try
                {
                    handler.OnCampaignSelected(campaign);
                    any = true;
                }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: OnCampaignSelected 失败 " + e.Message); }
            }

            if (ls != null)
            {
                try
                {
                    OpenLevelPageViaStateManager(ls);
                    EnsurePageVisible(ls);
                    if (_lsSelLevelField != null) _lsSelLevelField.SetValue(ls, campaign);
                    if (_lsSelCellField != null) _lsSelCellField.SetValue(ls, cell);
                    // levelType is set to enum value 2. LoadCampaign is called only when that
                    // field is missing.
                    if (_levelTypeField != null) _levelTypeField.SetValue(ls, Enum.ToObject(_levelTypeField.FieldType, 2));
                    else if (_lsLoadCampaign != null) _lsLoadCampaign.Invoke(ls, null);
                    MethodInfo open = ls.GetType().GetMethod("OpenPage", BF_ALL);
                    if (open != null) open.Invoke(ls, null);
                    if (_lsPopulate != null) _lsPopulate.Invoke(ls, new object[] { 0 });
                    any = true;
                    ReplayPlugin.LogInfo("返回关卡界面: 已用 LevelSelection.OpenPage 打开关卡网格(" + (cell != null ? "带战役格子" : "直接指定战役")
                        + ", 页面激活=" + ls.gameObject.activeInHierarchy + ")");
                }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: LevelSelection 打开失败 " + e.Message); }
            }

            if (aggressive)
            {
                try { if (ls != null) ShowMenuLevelPage(); }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 菜单翻页失败 " + e.Message); }

                try
                {
                    if (ls != null && cell != null && _lsOnCampaignClicked != null)
                    {
                        _lsOnCampaignClicked.Invoke(ls, new object[] { cell });
                        any = true;
                        ReplayPlugin.LogInfo("返回关卡界面: 已模拟点击战役格子");
                    }
                }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 模拟点击战役格子失败 " + e.Message); }

                try
                {
                    if (ls != null)
                    {
                        EnsurePageVisible(ls);
                        if (_lsSelLevelField != null) _lsSelLevelField.SetValue(ls, campaign);
                        if (_levelTypeField != null) _levelTypeField.SetValue(ls, Enum.ToObject(_levelTypeField.FieldType, 2));
                        MethodInfo open = ls.GetType().GetMethod("OpenPage", BF_ALL);
                        if (open != null) open.Invoke(ls, null);
                        if (_lsPopulate != null) _lsPopulate.Invoke(ls, new object[] { 0 });
                        any = true;
                        ReplayPlugin.LogInfo("返回关卡界面: 已强制重新生成关卡格子");
                    }
                }
                catch (Exception e) { ReplayPlugin.LogWarning("返回关卡界面: 强制生成关卡格子失败 " + e.Message); }
            }

            if (!any)
                ReplayPlugin.LogWarning("返回关卡界面: 两套 UI 都没拿到 (LevelSelection=" + (ls != null) + ", 反射错误=" + (_lsFieldError == null ? "无" : _lsFieldError) + ")");
            return any;
        }

        // ------------------------------------------------ 回放状态的自动收尾

        static void TickReplayFlags()
        {
            // Called at the start of each TickReplayExit. While a load runs it only records that
            // fact. The first tick after a load hands it to NoteSceneLoad. After that it clears
            // replay state on reaching the menu, after 0.6 s outside the game scene, or 20 s after
            // an unfulfilled request.
            bool inGame = false;
            bool loading = false;
            try { inGame = TABSSceneManager.IsInGameScene(); } catch { }
            try { loading = TABSSceneManager.IsLoading; } catch { }

            if (loading)
            {
                _sawLoading = true;
                if (Time.unscaledTime <= _selfNavUntil) _loadingWasOurs = true;
                _notInGameSince = 0f;
                return;
            }
            if (_sawLoading)
            {
                _sawLoading = false;
                bool ours = _loadingWasOurs;
                _loadingWasOurs = false;
                NoteSceneLoad(ours ? "载入周期(我方窗口内)" : "载入周期");
                _notInGameSince = 0f;
                return;
            }

            BaseGameMode mode = null;
            try { mode = ReplayRuntime.GetCurrentGameMode(); } catch { }
            // No game mode, or a mode whose type is named MainMenuGameMode, counts as being in the
            // menu, and any replay flag is then cleared.
            bool menuMode = mode == null || mode.GetType().Name == "MainMenuGameMode";
            if (menuMode && (ReplayRuntime.ReplayLevelActive || BattleFromReplay || ReplayEditMode || _hudArm || ReplayRuntime.AppliedThisBattle))
            {
                ClearReplaySession();
                ReplayPlugin.LogInfo("回到主菜单: 已清除回放状态");
            }

            if (inGame)
            {
                _notInGameSince = 0f;
                if (ReplayRuntime.ReplayLevelActive || ReplayRuntime.AppliedThisBattle || BattleFromReplay || ReplayEditMode || _hudArm)
                    _replayWasInGame = true;
                return;
            }

            if (_replayWasInGame)
            {
                // While a restart is running or a request is queued, leaving the game scene is
                // expected, so the timer stays off.
                if (ReturnStage != 0 || _returnPending) { _notInGameSince = 0f; return; }
                if (ReplayRuntime.Pending != null) { _notInGameSince = 0f; return; }
                if (_notInGameSince <= 0f) _notInGameSince = Time.unscaledTime;
                // Grace period: the session is cleared only after 0.6 s outside the game scene.
                // Example: left at t=50.0, cleared on the first tick at or after t=50.6.
                if (Time.unscaledTime - _notInGameSince < 0.6f) return;

                _notInGameSince = 0f;
                _replayWasInGame = false;
                bool wasReplay = ReplayRuntime.ReplayLevelActive || ReplayRuntime.AppliedThisBattle || BattleFromReplay || ReplayEditMode || _hudArm;
                ClearReplaySession();
                if (wasReplay)
                {
                    ReplayPlugin.LogInfo("离开关卡: 清除回放战斗标记(回放局已结束, 回主菜单)");
                    try { if (Time.timeScale < 0.05f) Time.timeScale = 1f; } catch { }
                    ReplayPlugin.LogInfo("离开关卡(主动/中途退出): 停在主菜单, 不做跳转");
                }
                return;
            }

            // Outside the game without a replay battle seen, a leftover AppliedThisBattle is
            // dropped together with the lock.
            if (ReplayRuntime.AppliedThisBattle)
            {
                ReplayRuntime.AppliedThisBattle = false;
                BattleFromReplay = false;
                DisarmLock();
            }
            if (ReplayRuntime.ReplayLevelActive || ReplayEditMode)
            {
                // Example: LoadReplay at t=100; if the request is still unfulfilled after t=120,
                // the whole session is cleared.
                if (Time.unscaledTime - _replayActiveSetAt > 20f)
                {
                    ReplayPlugin.LogInfo("回放请求没有进入关卡, 20 秒后自动作废");
                    ClearReplaySession();
                }
            }
        }

        internal static void ClearEditMode()
        {
            // Resets edit mode, key and seq only. _editLoopActive is untouched, and callers clear
            // it separately.
            ReplayEditMode = false;
            _editKey = null;
            _editSeq = 0;
        }

        internal static void EnsureEditMode()
        {
            if (ReplayEditMode) return;
            // Restores edit mode only when both a positive seq and a non-empty key are still
            // remembered.
            if (_editSeq <= 0 || string.IsNullOrEmpty(_editKey)) return;
            ReplayEditMode = true;
            ReplayPlugin.LogInfo("修改模式: 状态被抹掉, 已按记录的 #" + _editSeq + " 自动恢复");
        }

        internal static void OnBeforeEnterPlacement(CampaignGameMode mode)
        {
            // A placement counts as a replay when a restart is in progress or expected, or when a
            // loop entry and a pending request exist. Any other placement is normal play and
            // clears residue. For our own resets the match flags are cleared and the level is
            // pinned.
            if (mode == null) return;
            bool ourReset = ReturnStage != 0 || _expectPlacementReset;
            bool replaying = ourReset || (_loopEntry != null && ReplayRuntime.Pending != null);
            if (!replaying)
            {
                ClearNormalResidue();
                return;
            }
            ClearMatchFlags(mode);
            if (ourReset) ProtectLastLoadedLevel(mode);
            // Kept true for replay placements until AfterPlaceLayout clears it after both teams
            // are injected.
            _expectPlacementReset = true;
        }

        static void ProtectLastLoadedLevel(CampaignGameMode mode)
        {
            // Writes the current level into the private m_lastLoadedLevel field whenever it holds
            // a different object.
            try
            {
                FieldInfo f = typeof(CampaignGameMode).GetField("m_lastLoadedLevel", BF_ALL);
                if (f == null) return;
                TABSCampaignLevelAsset cur = null;
                try { cur = CampaignPlayerDataHolder.GetCurrentLevel(); } catch { }
                if (cur != null && !ReferenceEquals(f.GetValue(mode), cur)) f.SetValue(mode, cur);
            }
            catch (Exception e) { ReplayPlugin.LogWarning("钉住当前关卡失败: " + e.Message); }
        }

        internal static void ClearMatchFlags(BaseGameMode mode)
        {
            // Only campaign modes are touched. MatchOver is cleared through its property only when
            // it is writable, and m_playerWonMatch through its field, each only when currently
            // true.
            if (mode == null) return;
            CampaignGameMode cm = mode as CampaignGameMode;
            if (cm == null) return;
            try
            {
                PropertyInfo over = typeof(BaseGameMode).GetProperty("MatchOver", BF_ALL);
                if (over != null && over.CanWrite)
                {
                    object v = over.GetValue(mode, null);
                    if (v is bool && (bool)v) over.SetValue(mode, false, null);
                }
                FieldInfo won = typeof(CampaignGameMode).GetField("m_playerWonMatch", BF_ALL);
                if (won != null)
                {
                    object v = won.GetValue(cm);
                    if (v is bool && (bool)v) won.SetValue(cm, false);
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("清除上一局胜负标记失败: " + e.Message); }
        }

        internal static void InvokeRestartMatch(BaseGameMode mode)
        {
            // Throws instead of returning, so each caller's catch block logs the failure.
            if (mode == null) throw new Exception("没有当前游戏模式");

            MethodInfo m = typeof(BaseGameMode).GetMethod("RestartMatch", BF_ALL);
            if (m == null) throw new Exception("找不到 RestartMatch");

            _restartByUs = true;
            try { m.Invoke(mode, null); }
            finally { _restartByUs = false; }
        }

        // ------------------------------------------------ 幕布

        internal static void CurtainsClose(BaseGameMode mode, string head, string sub)
        {
            // Null texts become empty strings. A successful close starts the 30 s curtain guard
            // window.
            if (mode == null) return;
            try
            {
                object cc = GetCurtainController(mode);
                if (cc == null) return;
                MethodInfo close = cc.GetType().GetMethod("CloseCurtains", BF_ALL);
                if (close == null) return;
                close.Invoke(cc, new object[] { head == null ? "" : head, sub == null ? "" : sub });
                _curtainGuardUntil = Time.unscaledTime + 30f;
                _curtainGuardNextAt = 0f;
                ReplayPlugin.LogInfo("循环回放: 已关幕布(重放加载过场)");
            }
            catch (Exception e) { ReplayPlugin.LogWarning("关幕布失败: " + e.Message); }
        }

        internal static void ForceOpenCurtains(BaseGameMode mode)
        {
            // Reopens every curtain controller that is active and closed or closing. Only if none
            // was reopened does it try the mode's own controller.
            try
            {
                int opened = 0;
                UnityEngine.Object[] all = null;
                try { all = Resources.FindObjectsOfTypeAll(typeof(VerticalCurtainController)); } catch { }
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        VerticalCurtainController cc = all[i] as VerticalCurtainController;
                        if (cc != null && ReopenOneCurtain(cc)) opened++;
                    }
                }
                if (opened == 0)
                {
                    VerticalCurtainController own = GetCurtainController(mode) as VerticalCurtainController;
                    if (own != null && ReopenOneCurtain(own)) opened++;
                }
                if (opened > 0) ReplayPlugin.LogInfo("循环回放: 已强制打开幕布 (" + opened + " 个)");
            }
            catch (Exception e) { ReplayPlugin.LogWarning("强制开幕布失败: " + e.Message); }
        }

        static object GetCurtainAnimator(VerticalCurtainController c)
        {
            // Reads the private m_animator of a curtain controller; null on any failure.
            try
            {
                FieldInfo f = typeof(VerticalCurtainController).GetField("m_animator", BF_ALL);
                if (f == null) return null;
                return f.GetValue(c);
            }
            catch { return null; }
        }

        static bool AnimBoolGet(object an, string key, bool def)
        {
            // Calls the animator's GetBool by name and returns the default when the animator, the
            // method or a bool result is missing.
            if (an == null) return def;
            try
            {
                MethodInfo m = an.GetType().GetMethod("GetBool", new Type[] { typeof(string) });
                if (m == null) return def;
                object v = m.Invoke(an, new object[] { key });
                return v is bool ? (bool)v : def;
            }
            catch { return def; }
        }

        static void AnimBoolSet(object an, string key, bool val)
        {
            // Calls the animator's SetBool. Failures are ignored.
            if (an == null) return;
            try
            {
                MethodInfo m = an.GetType().GetMethod("SetBool", new Type[] { typeof(string), typeof(bool) });
                if (m != null) m.Invoke(an, new object[] { key, val });
            }
            catch { }
        }

        static bool ReopenOneCurtain(VerticalCurtainController c)
        {
            // Inactive controllers are skipped. When the closed state cannot be read, it is
            // assumed closed. Returns true whenever an open was attempted.
            if (c == null) return false;
            try { if (!c.gameObject.activeInHierarchy) return false; } catch { }
            bool closed = true;
            try { closed = c.AreCurtainsClosed; } catch { }
            object an = GetCurtainAnimator(c);
            bool closing = false;
            if (an != null) closing = AnimBoolGet(an, "PlayClose", false);
            if (!closed && !closing) return false;

            try { if (!c.enabled) c.enabled = true; } catch { }
            if (an != null)
            {
                // The close and in triggers are turned off and the out trigger on before
                // OpenCurtains, so the animator does not keep playing the closing animation.
                AnimBoolSet(an, "PlayClose", false);
                AnimBoolSet(an, "PlayIn", false);
                AnimBoolSet(an, "PlayOut", true);
            }
            try { c.OpenCurtains(); }
            catch (Exception e) { ReplayPlugin.LogWarning("开幕布异常: " + e.Message); }
            return true;
        }

        internal static void TickCurtainGuard()
        {
            // The guard acts only inside its window, with no restart in progress, the battle not
            // finished, no dialog open and a replay level active. Checks run at most every 0.2 s.
            float now = Time.unscaledTime;
            if (_curtainGuardUntil <= 0f) return;
            if (now > _curtainGuardUntil) { _curtainGuardUntil = 0f; return; }
            if (ReturnStage != 0) return;
            if (ReplayBattleFinished) return;
            if (AnyAskOpen()) return;
            if (!ReplayRuntime.ReplayLevelActive) return;
            if (now < _curtainGuardNextAt) return;
            _curtainGuardNextAt = now + 0.2f;
            BaseGameMode mode = null;
            try { mode = ReplayRuntime.GetCurrentGameMode(); } catch { }
            if (mode == null) return;
            ForceOpenCurtains(mode);
        }

        internal static void CurtainsOpen(BaseGameMode mode)
        {
            // Opens the curtains, calls the mode's TimeService SetState with arguments 1, 0.2 and
            // true, and finally resets a time scale below 0.05 to 1.
            if (mode == null) return;
            try { ForceOpenCurtains(mode); }
            catch (Exception e) { ReplayPlugin.LogWarning("开幕布失败: " + e.Message); }

            // 上一局结束时的慢放要放开
            try
            {
                PropertyInfo tp = typeof(BaseGameMode).GetProperty("TimeService", BF_ALL);
                object ts = tp == null ? null : tp.GetValue(mode, null);
                if (ts != null)
                {
                    MethodInfo setState = ts.GetType().GetMethod("SetState", BF_ALL);
                    if (setState != null) setState.Invoke(ts, new object[] { 1f, 0.2f, true });
                }
            }
            catch { }
            try { if (Time.timeScale < 0.05f) Time.timeScale = 1f; } catch { }
        }

        static object GetCurtainController(BaseGameMode mode)
        {
            // CurtainController is read by reflection from the game mode; null on failure.
            if (mode == null) return null;
            try
            {
                PropertyInfo p = typeof(BaseGameMode).GetProperty("CurtainController", BF_ALL);
                if (p == null) return null;
                return p.GetValue(mode, null);
            }
            catch { return null; }
        }

        // ------------------------------------------------ 阵型锁定（循环回放结束后）

        internal static bool IsFormationLocked()
        {
            // Locked only when armed, not in edit mode, the battle not finished, and a replay
            // applied or still pending.
            if (!_lockArm) return false;
            // 修改模式下阵型要能摆动。
            if (ReplayEditMode || _editLoopActive) return false;
            if (ReplayBattleFinished) return false;
            return ReplayRuntime.AppliedThisBattle || ReplayRuntime.Pending != null;
        }

        /// <summary>
        /// PlacementUI's private brush field, looked up once.
        /// </summary>
        static FieldInfo _brushField;
        static bool _brushFieldChecked;
        static float _lockTickAt;
        /// <summary>
        /// _lockArm enables the lock and _weBlocked records that this code has blocked the brush.
        /// DisarmLock clears both.
        /// </summary>
        static bool _lockArm;
        static bool _weBlocked;
        /// <summary>
        /// Ensures the lock diagnostic is logged once per arming.
        /// </summary>
        static bool _lockDiagDone;
        /// <summary>
        /// Grid regenerations in the current return polish, capped at 3.
        /// </summary>
        static int _polishReopen;
        /// <summary>
        /// Caps for the click-repair logs: 8 fix messages and 4 clickable-cell messages for the
        /// whole session.
        /// </summary>
        static int _clickFixLog;
        static int _clickHitLog;

        static UnitPlacementBrush FindBrush()
        {
            // Clears the cached brush and reads it again from PlacementUI on every call, returning
            // null when there is no PlacementUI. On an exception it returns the cache as it stands
            // after the reset.
            if (!_brushFieldChecked)
            {
                _brushFieldChecked = true;
                try { _brushField = typeof(PlacementUI).GetField("m_unitPlacementBrush", BF_ALL); }
                catch { }
            }
            try
            {
                PlacementUI pu = PlacementUI.Instance;
                if (pu == null) { _brushOwner = null; _brush = null; return null; }
                _brushOwner = pu; _brush = null;
                if (_brushField != null)
                {
                    object v = _brushField.GetValue(pu);
                    if (v is UnitPlacementBrush) _brush = (UnitPlacementBrush)v;
                }
                return _brush;
            }
            catch { return _brush; }
        }

        internal static void TickFormationLock()
        {
            // When the lock no longer applies, a brush this code blocked is released. During a
            // restart transition nothing is blocked.
            if (!IsFormationLocked())
            {
                if (_weBlocked) DisarmLock();
                return;
            }
            if (_returnPending || ReturnStage != 0) return;   // 重放过渡中不挡

            bool inGame = false;
            try { inGame = TABSSceneManager.IsInGameScene(); } catch { }
            if (!inGame) return;

            float now = Time.unscaledTime;
            if (now < _lockTickAt) return;
            // BlockPlacement is reissued every 0.2 s while the lock applies, not only once.
            _lockTickAt = now + 0.2f;

            if (_brush == null) _brush = FindBrush();
            if (_brush == null) return;

            try
            {
                _brush.BlockPlacement();
                _weBlocked = true;

                if (!_lockDiagDone)
                {
                    _lockDiagDone = true;
                    ReplayPlugin.LogInfo("布阵锁定生效: 刷子已压住 记录阵型=" +
                        (ReplayRuntime.AppliedThisBattle ? "是" : "否") + " " + InputServiceDiag());
                }
            }
            catch { }
        }

        internal static void ForceBrushLock(UnitPlacementBrush b)
        {
            // Blocks the given brush at once and caches it, but only while the lock applies.
            if (b == null) return;
            if (!IsFormationLocked()) return;
            _brush = b;
            try { b.BlockPlacement(); _weBlocked = true; }
            catch { }
        }

        static UnityEngine.Component FindInputService()
        {
            // First active TFBGames.InputService found in the loaded scenes; null if there is
            // none.
            try
            {
                Type t = typeof(MainMenuStateHandler).Assembly.GetType("TFBGames.InputService", false, false);
                if (t == null) return null;
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(t);
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Component c = all[i] as UnityEngine.Component;
                    if (c != null && c.gameObject.activeInHierarchy) return c;
                }
            }
            catch { }
            return null;
        }

        static string InputServiceDiag()
        {
            // Reports the input service's CurrentState and private stateCounter as text, with "?"
            // for anything unreadable.
            UnityEngine.Component svc = FindInputService();
            if (svc == null) return "输入服务=空";
            string state = "?", cnt = "?";
            try
            {
                Type t = svc.GetType();
                PropertyInfo p = t.GetProperty("CurrentState", BF_ALL);
                if (p != null) { object v = p.GetValue(svc, null); if (v != null) state = v.ToString(); }
                FieldInfo f = t.GetField("stateCounter", BF_ALL);
                if (f != null) { object v = f.GetValue(svc); if (v != null) cnt = v.ToString(); }
            }
            catch { }
            return "输入模式=" + state + " 计数=" + cnt;
        }

        internal static void TickReplayExit()
        {
            // Per-frame driver. Stage 0 with a pending request starts stage 1. Stage 1 issues the
            // restart, preferring RestartMatch over a reload. Stage 2 waits until the re-injection
            // has completed, then opens the curtains and returns to stage 0.
            TickReplayFlags();
            TickFormationLock();

            float now = Time.unscaledTime;

            if (ReturnStage == 0)
            {
                if (!_returnPending) return;
                if (AnyAskOpen()) { _returnPendingAt = now + 0.5f; return; }
                if (now < _returnPendingAt) return;
                BeginRestartReplay();
                if (ReturnStage == 0) return;
            }

            // A single deadline covers both stages: 25 s from BeginRestartReplay in stage 1, and
            // 20 s from the moment the reset was sent in stage 2.
            if (now > _restartDeadline)
            {
                AbortLoopReplay("等待重放超时");
                return;
            }

            // ---------- 1: 准备在同一个关卡里重新开始 ----------
            if (ReturnStage == 1)
            {
                // An open dialog or a running load pushes the attempt back by 0.5 s or 0.4 s.
                if (AnyAskOpen()) { _restartAt = now + 0.5f; return; }
                if (now < _restartAt) return;
                bool loading = false;
                try { loading = TABSSceneManager.IsLoading; } catch { }
                if (loading) { _restartAt = now + 0.4f; return; }
                bool inGame = false;
                try { inGame = TABSSceneManager.IsInGameScene(); } catch { }
                // Leaving the level ends the loop quietly rather than aborting it, since there is
                // no placement screen to restore.
                if (!inGame) { ReplayPlugin.LogInfo("回放战斗结束: 已经不在关卡里, 停止循环回放"); ResetReturnState(); return; }

                // 首选 RestartMatch：不载入新场景；失败时再重新载入关卡地图
                bool resetSent = false;
                string why = "";
                if (DoRestartMatch())
                {
                    resetSent = true;
                    why = "RestartMatch";
                }
                else if (DoRestartReplay())
                {
                    resetSent = true;
                    why = "重新载入地图";
                }

                if (resetSent)
                {
                    // Stage 2 starts checking 1 s later, and the forced injection becomes allowed
                    // after 0.9 s.
                    ReturnStage = 2;
                    _restartAt = now + 1.0f;
                    _restartDeadline = now + 20f;
                    _restartTry = 0;
                    _forceInjectTry = 0;
                    _forceInjectAt = now + 0.9f;
                    ReplayPlugin.LogInfo("循环回放: 重启用 " + why + " 发起");
                    return;
                }

                _restartTry++;
                ReplayPlugin.LogWarning("循环回放: 第 " + _restartTry + " 次重放失败");
                // Example: three consecutive failures bring _restartTry to 3, which equals
                // RestartMaxTry, so the loop is aborted.
                if (_restartTry >= RestartMaxTry) { AbortLoopReplay("多次重放失败"); return; }
                _restartAt = now + 1.2f;
                return;
            }

            // ---------- 2: 等本局刷新并重新完成阵型注入 ----------
            bool stage2Loading = false;
            try { stage2Loading = TABSSceneManager.IsLoading; } catch { }
            if (stage2Loading) { _restartAt = now + 0.4f; return; }
            if (now < _restartAt) return;
            bool stage2InGame = false;
            try { stage2InGame = TABSSceneManager.IsInGameScene(); } catch { }
            if (!stage2InGame) return;

            // Waits while the pending replay is not yet applied. Example: reset sent at t=10,
            // first check at t=11 triggers try 1 and sets the next try to t=13. Tries 2 and 3
            // follow about 2 s apart, and the deadline is t=30.
            if (ReplayRuntime.Pending != null && !ReplayRuntime.AppliedThisBattle)
            {
                if (_forceInjectTry < 3 && _forceInjectAt > 0f && now > _forceInjectAt)
                {
                    _forceInjectTry++;
                    _forceInjectAt = now + 2.0f;
                    TryForceInject();
                }
                _restartAt = now + 0.4f;
                return;
            }

            // Injection has finished: the curtains are opened, the slow motion released, and every
            // restart timer cleared.
            ReplayPlugin.LogInfo("回放战斗结束: 已在同一关卡里重新开始第 " + _loopCount + " 遍回放");
            BaseGameMode mode = ReplayRuntime.GetCurrentGameMode();
            CurtainsOpen(mode);
            ReturnStage = 0;
            _returnPending = false;
            _returnDeadline = 0f;
            _restartDeadline = 0f;
            _restartAt = 0f;
            _forceInjectAt = 0f;
            _forceInjectTry = 0;
        }

        static void TickReturnPolish(float now)
        {
            // Every 0.25 s it repairs menu input and clicks. It logs a click probe on the 1st and
            // 5th passes and a diagnostic on the 4th. When _polishUntil is reached,
            // ResetReturnState ends the phase.
            if (now >= _polishNextAt)
            {
                _polishNextAt = now + 0.25f;
                _polishCount++;
                EnsureMenuInputAlive();
                RepairClickChannel();

                if (_polishCount == 1 || _polishCount == 5)
                    ReplayPlugin.LogInfo("返回关卡界面点击检测[" + _polishCount + "]: " + SelfTestInputProbe());

                // 所有关卡格子都消失时，再生成一次格子。
                int liveCells = CountActiveLevelCells();
                // The grid is regenerated only when no cell is active, fewer than 3 regenerations
                // have happened, and the return campaign is known.
                if (liveCells == 0 && _polishReopen < 3 && _returnCampaign != null)
                {
                    _polishReopen++;
                    ReplayPlugin.LogInfo("返回关卡界面: 关卡格子被清空, 重新生成一次 (第 " + _polishReopen + " 次)");
                    try { OpenCampaignGrid(_returnCampaign, true); } catch { }
                }

                // 收尾后顺手再量一次真实状态
                if (_polishCount == 4)
                    ReplayPlugin.LogInfo("返回关卡界面诊断(收尾后): " + MenuInputDiag());
            }
            if (now >= _polishUntil) ResetReturnState();
        }

        /// <summary>往上几层里有没有可交互的控件。</summary>
        static bool HasInteractiveAbove(Transform tr, int depth)
        {
            // Checks tr itself and its ancestors, depth levels in all, for a Selectable,
            // ScrollRect or InputField.
            for (int i = 0; tr != null && i < depth; i++, tr = tr.parent)
            {
                if (tr.GetComponent<Selectable>() != null) return true;
                if (tr.GetComponent<ScrollRect>() != null) return true;
                if (tr.GetComponent<InputField>() != null) return true;
            }
            return false;
        }

        static bool IsCoveringScreen(GameObject go)
        {
            // Compares the rect size in its local units with 60% of the screen size in pixels.
            // Example at 1920x1080: at least 1152 by 648.
            try
            {
                RectTransform rt = go.GetComponent<RectTransform>();
                if (rt == null) return false;
                Rect r = rt.rect;
                float w = Mathf.Abs(r.width);
                float h = Mathf.Abs(r.height);
                return w >= Screen.width * 0.6f && h >= Screen.height * 0.6f;
            }
            catch { return false; }
        }

        /// <summary>
        /// 把一个不该管事的节点的拦截降掉：先 Graphic 自己，不行再往上几层的 CanvasGroup。
        /// 只改射线拦截，不影响它画不画。
        /// </summary>
        static bool TryNeutralize(GameObject go, Transform pageT)
        {
            // Order: turn off the Graphic's raycastTarget, then its own CanvasGroup, then a
            // CanvasGroup on up to three parents. CanvasGroups on or around the level page are
            // left alone. Returns true after the first change.
            if (go == null) return false;

            Graphic gr = go.GetComponent<Graphic>();
            if (gr != null && gr.raycastTarget)
            {
                gr.raycastTarget = false;
                return true;
            }

            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg != null && cg.blocksRaycasts && !TouchesPage(go.transform, pageT))
            {
                cg.blocksRaycasts = false;
                return true;
            }

            Transform t = go.transform.parent;
            for (int i = 0; t != null && i < 3; i++, t = t.parent)
            {
                if (TouchesPage(t, pageT)) continue;
                CanvasGroup p = t.GetComponent<CanvasGroup>();
                if (p != null && p.blocksRaycasts) { p.blocksRaycasts = false; return true; }
            }
            return false;
        }

        /// <summary>跟关卡区域沾边的节点一律不碰，哪怕名字带着 Fade。</summary>
        static bool TouchesPage(Transform t, Transform pageT)
        {
            // True when either transform is an ancestor of the other or they are the same, checked
            // up to 20 levels.
            if (t == null || pageT == null) return false;
            return IsUnderTransform(t, pageT) || IsUnderTransform(pageT, t);
        }

        internal static void RepairClickChannel()
        {
            // Main menu only. It probes five points of the page, then the centers of up to four
            // active level cells.
            try
            {
                bool inMenu = false;
                try { inMenu = TABSSceneManager.IsInMainMenuScene(); } catch { }
                if (!inMenu) return;   // 战场上的 EventSystem 不碰
                EventSystem es = EventSystem.current;
                if (es == null) return;
                Component uiComponent = FindLevelSelection();
                if (uiComponent == null) return;

                // 采页面范围内的几个点。
                float[] fx = { 0.5f, 0.35f, 0.65f, 0.5f, 0.5f };
                float[] fy = { 0.5f, 0.5f, 0.5f, 0.32f, 0.68f };
                for (int i = 0; i < fx.Length; i++)
                    ProbeAndFix(es, new Vector2(Screen.width * fx[i], Screen.height * fy[i]), null, uiComponent.transform, "页面采样" + i);

                // 每个关卡格子按它自己的屏幕位置采一次：页面其它位置可点不代表这几格可点。
                int picked = 0;
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(CampaignSelectedCellUI));
                if (all != null)
                {
                    for (int i = 0; i < all.Length && picked < 4; i++)
                    {
                        CampaignSelectedCellUI cell = all[i] as CampaignSelectedCellUI;
                        if (cell == null || !cell.gameObject.activeInHierarchy) continue;
                        // picked is counted before the screen position is checked, so a cell whose
                        // position cannot be found still uses up one of the four probes.
                        picked++;
                        Vector2 p = CellScreenPoint(cell);
                        if (p.x < 0 || p.y < 0) continue;
                        ProbeAndFix(es, p, cell.transform, uiComponent.transform, "格子" + picked);
                    }
                }
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogWarning("返回关卡界面: 点击修复失败 " + ex.Message);
            }
        }

        static Vector2 CellScreenPoint(CampaignSelectedCellUI c)
        {
            // Converts the cell's rect center to screen space with its canvas camera. A null
            // camera is what RectTransformUtility expects for overlay canvases. Failures return
            // (-1000,-1000), which callers skip.
            try
            {
                RectTransform rt = c.GetComponent<RectTransform>();
                if (rt == null) return new Vector2(-1000, -1000);
                Canvas canvas = c.GetComponentInParent<Canvas>();
                Camera cam = canvas == null ? null : canvas.worldCamera;
                return RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(rt.rect.center));
            }
            catch { return new Vector2(-1000, -1000); }
        }

        static void ProbeAndFix(EventSystem es, Vector2 pt, Transform wanted, Transform pageT, string tag)
        {
            // Only the topmost hit is examined. When wanted is null, as for the page samples, any
            // top hit is accepted, so changes happen only for cell probes whose top hit is not
            // under the cell.
            if (pt.x < 0 || pt.y < 0) return;
            PointerEventData ped = new PointerEventData(es);
            ped.position = pt;
            List<RaycastResult> hits = new List<RaycastResult>();
            es.RaycastAll(ped, hits);
            if (hits.Count == 0) return;    // 点下去空无一物，不属于「挡住」
            GameObject top = hits[0].gameObject;
            if (top == null) return;
            bool topIsIt = wanted == null || IsUnderTransform(top.transform, wanted);
            if (topIsIt) { if (wanted != null && _clickHitLog < 4) { _clickHitLog++; ReplayPlugin.LogInfo("返回关卡界面: " + tag + " 可点 (顶层=" + top.name + ")"); } return; }

            // 顶层是可交互控件的一部分：不算挡，什么都不碰。
            if (HasInteractiveAbove(top.transform, 5)) return;

            // 遮罩/幕布的特征：名字带 Fade，或者本身铺满屏幕。
            bool nameSaysFade = top.name.ToLower().IndexOf("fade") >= 0;
            bool coversAll = IsCoveringScreen(top);
            if (!nameSaysFade && !coversAll) return;

            bool fixedIt = TryNeutralize(top, pageT);
            if (fixedIt && _clickFixLog < 8)
            {
                _clickFixLog++;
                ReplayPlugin.LogInfo("返回关卡界面: " + tag + " 被 \"" + top.name + "\" 挡住(全屏=" + coversAll + " 名含Fade=" + nameSaysFade + "), 已摘掉它的射线拦截");
            }
        }

        static bool IsUnderTransform(Transform t, Transform target)
        {
            // Includes t itself and checks at most 20 levels upward.
            for (int i = 0; t != null && i < 20; i++, t = t.parent)
                if (t == target) return true;
            return false;
        }

        // ------------------------------------------------ 替换游戏准备好的阵型

        internal static void SubstituteLayout(ref TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team)
        {
            // Runs once per team during layout placement and may replace the game's array through
            // ref. An expired request is dropped. The level must match by reference or by key,
            // otherwise the game's layout is kept.
            PendingReplay p = ReplayRuntime.Pending;
            if (p == null) return;

            if (Time.time > p.expiresAt)
            {
                ReplayRuntime.Pending = null;
                ReplayPlugin.LogWarning("回放请求已过期, 放弃注入");
                return;
            }

            TABSCampaignLevelAsset current = null;
            try { current = CampaignPlayerDataHolder.GetCurrentLevel(); }
            catch (Exception e) { ReplayPlugin.LogWarning("读取当前关卡失败: " + e.Message); }

            // The reference comparison uses Unity object equality. The key comparison is the
            // fallback for a reloaded level object.
            bool match = p.targetLevel != null && current != null && current == p.targetLevel;
            if (!match && current != null)
            {
                string key = ReplayRuntime.LevelKey(current);
                if (!string.IsNullOrEmpty(key) && key == p.levelKey) match = true;
            }
            if (!match)
            {
                ReplayPlugin.LogWarning("回放注入跳过: 当前关卡与录像不匹配 (当前="
                    + (current == null ? "未知" : ReplayRuntime.LevelName(current)) + ")");
                return;
            }

            // Both teams are resolved on the first call and cached in the request. The skipped
            // counts and failed lists come back through out parameters.
            if (!p.resolved)
            {
                p.resolved = true;
                int s0, s1;
                p.team0 = ReplayRuntime.ResolveUnits(p.raw0, "我方", out s0, out p.failed0);
                p.team1 = ReplayRuntime.ResolveUnits(p.raw1, "敌方", out s1, out p.failed1);
                p.skipped = s0 + s1;
                ReplayPlugin.LogInfo("回放阵型解析: 我方 " + p.team0.Count + "/" + (p.raw0 == null ? 0 : p.raw0.Count)
                    + ", 敌方 " + p.team1.Count + "/" + (p.raw1 == null ? 0 : p.raw1.Count)
                    + (p.skipped > 0 ? ", 跳过 " + p.skipped : ""));
                if (p.team0.Count == 0)
                    ReplayPlugin.LogWarning("我方兵种按 ID/名字全部解析失败, 尝试用关卡原阵型就近兜底");
            }

            List<ResolvedUnit> units = team == Team.Red ? p.team0 : p.team1;
            List<ReplayUnitData> failed = team == Team.Red ? p.failed0 : p.failed1;

            TABSCampaignLevelAsset.TABSLayoutUnit[] replayed = ReplayRuntime.BuildLayoutArray(units);

            // 录像里解析不出来的兵种，用关卡自带阵型里的兵种顶替，别让这场演示缺兵。
            int rescued;
            // Units that could not be resolved are replaced with units from the game's own layout
            // for that team, and the rescued count adds up over both calls.
            replayed = ReplayRuntime.RescueFromOriginal(replayed, failed, layout, team, out rescued);
            p.rescued += rescued;

            // 这一方一个都没还原出来就不塞空阵型，保留关卡原阵型。
            if (replayed == null || replayed.Length == 0)
            {
                // An empty result still marks the side as applied, so AfterPlaceLayout can
                // complete with the original layout in place.
                if (team == Team.Red) p.team0Applied = true; else p.team1Applied = true;
                ReplayPlugin.LogWarning("回放注入: " + (team == Team.Red ? "我方" : "敌方") + " 没有可用兵种, 保留原阵型");
                if (team == Team.Red && ReplayPlugin.Instance != null)
                    ReplayPlugin.Instance.ShowToast(Lang.T("回放载入: 我方阵型无法还原, 已保留关卡原阵型", "Replay load: Red formation could not be restored, original level formation kept"));
                return;
            }

            layout = replayed;
            // Raised only when a replay layout actually went in.
            ReplaySafetyActive = true;
            if (team == Team.Red) p.team0Applied = true; else p.team1Applied = true;
            ReplayPlugin.LogInfo("回放阵型注入 " + (team == Team.Red ? "我方" : "敌方") + ": " + layout.Length + " 个单位");
        }

        internal static void AfterPlaceLayout()
        {
            // Completes the injection only after both sides are marked applied. Clearing Pending
            // means later placements keep the game's layouts.
            PendingReplay p = ReplayRuntime.Pending;
            if (p == null) return;
            if (!p.team0Applied || !p.team1Applied) return;

            ReplayRuntime.Pending = null;
            ReplayRuntime.AppliedThisBattle = true;
            ReplayBattleFinished = false;
            _expectPlacementReset = false;
            ReplayPlugin.LogInfo("回放阵型注入完成" + (p.skipped > 0 ? " (有 " + p.skipped + " 个单位没能精确还原, 其中 " + p.rescued + " 个用关卡原兵种兜底)" : ""));

            // 修改模式：不锁阵型，放开刷子让玩家自由改动
            if (p.editMode)
            {
                ReplayEditMode = true;
                if (_editSeq <= 0) _editSeq = p.editSeq;
                if (string.IsNullOrEmpty(_editKey)) _editKey = p.levelKey;

                // Units that remain missing. Example: 5 skipped and 3 rescued leave 2 unavailable.
                int withOriginal = p.skipped - p.rescued;
                try { UnitPlacementBrush b = FindBrush(); if (b != null) b.UnblockPlacement(); }
                catch (Exception ex) { ReplayPlugin.LogWarning("修改模式解除阵型锁定失败: " + ex.Message); }
                if (ReplayPlugin.Instance != null)
                    ReplayPlugin.Instance.ShowToast(withOriginal > 0
                        ? Lang.T("修改模式 · 阵型可自由改动 (", "Edit mode · formation free to change (") + withOriginal + Lang.T(" 个兵种不可用), 打完会问是否覆盖", " units unavailable), you'll be asked to overwrite after winning")
                        : Lang.T("修改模式 · 阵型可自由改动, 打完会问是否覆盖原录像", "Edit mode · formation free to change, you'll be asked to overwrite after winning"));
                return;
            }

            // Toasts for a locked replay report rescued units when there are any, otherwise the
            // number still unavailable.
            if (p.skipped > 0 && ReplayPlugin.Instance != null)
            {
                if (p.rescued > 0)
                    ReplayPlugin.Instance.ShowToast(Lang.T("回放已载入 · 阵型已锁定 (", "Replay loaded · formation locked (") + p.rescued + Lang.T(" 个兵种按关卡原兵种还原)", " units restored with level units)"));
                else
                    ReplayPlugin.Instance.ShowToast(Lang.T("回放已载入 · 阵型已锁定, 有 ", "Replay loaded · formation locked, ") + (p.skipped - p.rescued) + Lang.T(" 个兵种当前不可用", " units currently unavailable"));
            }
            else if (ReplayPlugin.Instance != null)
            {
                ReplayPlugin.Instance.ShowToast(Lang.T("回放已载入 · 阵型已锁定, 直接点「开始战斗」", "Replay loaded · formation locked, press \"Start Battle\""));
            }

            // 排定自动开始战斗
            ReplayPlugin.Instance.ScheduleAutoStart();
        }

        // ------------------------------------------------ 载入回放（这条录像自己那一关）

        internal static void LoadReplay(TABSCampaignLevelAsset level, int indexHint, GameObject cellGO, ReplayEntryData entry, bool editMode)
        {
            // Entry point for starting a replay from the UI. It prepares the pending request,
            // lock, edit, loop and HUD state, then tries in order: starting a custom level
            // directly, clicking the cell's button, the selector's OnLevelClicked, and loading by
            // index. Each path that issues a load arms the watchdog.
            if (level == null || entry == null) return;

            // 新一次载入回放：旧的过渡、失活标记都不该挡住这一局
            ReplaySafetyActive = false;
            // Leftover transition state from earlier replays is cleared first, so it cannot block
            // this load.
            ReturnStage = 0; _returnPending = false; _returnCampaign = null; _returnRetried = false; _gridTryCount = 0;
            ReplayBattleFinished = false;

            string[] keys = ReplayRuntime.LevelKeys(level);
            if (keys.Length == 0)
            {
                ReplayPlugin.LogError("该关卡没有可用标识, 无法载入回放");
                return;
            }

            int c0 = entry.unitsTeam0 == null ? 0 : entry.unitsTeam0.Count;
            int c1 = entry.unitsTeam1 == null ? 0 : entry.unitsTeam1.Count;
            // An entry without units is rejected before any request is queued.
            if (c0 == 0 && c1 == 0)
            {
                ReplayPlugin.LogError("这条录像里没有任何单位数据, 无法载入");
                if (ReplayPlugin.Instance != null) ReplayPlugin.Instance.ShowToast(Lang.T("这条录像没有单位数据", "This replay has no unit data"));
                return;
            }

            PendingReplay pending = new PendingReplay();
            pending.editMode = editMode;
            _replayLevelHint = level;
            // The owning campaign comes from the data holder, then the menu handler, then a search
            // of the loaded campaigns.
            try { _replayCampaign = CampaignPlayerDataHolder.SelectedCampaign; } catch { }
            if (_replayCampaign == null)
            {
                try { if (MainMenuStateHandler.Instance != null) _replayCampaign = MainMenuStateHandler.Instance.SelectedCampaign; }
                catch { }
            }
            if (_replayCampaign == null)
            {
                try { _replayCampaign = FindOwningCampaign(level); } catch { }
            }
            _replayCampaignName = _replayCampaign == null ? null : _replayCampaign.name;
            pending.levelKey = keys[0];
            pending.targetLevel = level;
            pending.raw0 = entry.unitsTeam0 == null ? new List<ReplayUnitData>() : entry.unitsTeam0;
            pending.raw1 = entry.unitsTeam1 == null ? new List<ReplayUnitData>() : entry.unitsTeam1;
            // 回放载入链可能很慢(先走战役页再进关)；到期太短会把整条链作废.
            pending.expiresAt = Time.time + 300f;
            ReplayRuntime.Pending = pending;
            ReplayRuntime.AppliedThisBattle = false;
            ReplayRuntime.ReplayLevelActive = true;

            // 载入时先挂上阵型锁，摆阵阶段由 TickFormationLock 压住刷子。
            _lockArm = true; _lockDiagDone = false;
            _replayActiveSetAt = Time.unscaledTime;
            // Loads that finish within the next 8 s count as this replay's own navigation.
            _selfNavUntil = Time.unscaledTime + 8f;
            _brush = null;

            ReplayEditMode = editMode;
            _editLoopActive = editMode;
            if (editMode)
            {
                _editKey = keys[0];
                _editSeq = entry.seq;
                ReplayPlugin.LogInfo("修改模式: 载入录像 #" + entry.seq + " [" + entry.name + "] 阵型可改动");
            }
            else
            {
                ClearEditMode();
            }

            // A search of the current campaign takes precedence over the caller's hint; -1 means
            // unknown.
            int index = ReplayRuntime.FindIndexInCurrentCampaign(level);
            if (index < 0) index = indexHint;
            if (index < 0)
                ReplayPlugin.LogWarning("未能确定关卡索引, 只尝试直接点击关卡格子按钮");

            string diag = " 我方记录=" + c0 + " 敌方记录=" + c1 + " 索引=" + index;

            // 登记回放基础信息，后面的循环回放会用到
            _loopLevel = level; _loopIndex = index; _loopEntry = entry;
            _loopCount = 0;
            _restartAt = 0f; _restartDeadline = 0f; _restartTry = 0;
            _hudArm = true; _hudSeq = entry.seq; _hudName = entry.name;
            _hudLevelName = ReplayRuntime.LevelName(level);
            _hudEdit = editMode;

            // Custom levels start directly. If that fails, the normal routes below are still
            // tried.
            if (IsCustomBrowserLevel(level) || HasCustomBattleButton(cellGO))
            {
                if (TryStartCustomBattle(level))
                {
                    ReplayPlugin.LogInfo("开始载入回放(自制关直进): " + entry.timeText + diag);
                    ArmLoadWatchdog(level, index);
                    return;
                }
            }

            if (TryClickCellButton(cellGO))
            {
                ReplayPlugin.LogInfo("开始载入回放(关卡按钮): " + entry.timeText + " 索引=" + index + diag);
                ArmLoadWatchdog(level, index);
                return;
            }

            CampaignLevelSelector sel = FindSelectorDeep();
            if (sel != null && index >= 0)
            {
                // The selector's OnLevelClicked is invoked by reflection with the level index.
                MethodInfo mi = sel.GetType().GetMethod("OnLevelClicked", BF_ALL);
                if (mi != null)
                {
                    mi.Invoke(sel, new object[] { index });
                    ReplayPlugin.LogInfo("开始载入回放(OnLevelClicked): " + entry.timeText + " 索引=" + index + diag);
                    ArmLoadWatchdog(level, index);
                    return;
                }
            }

            // With no way left, the request is cancelled. The other replay flags stay set until
            // TickReplayFlags drops them 20 s later.
            if (index < 0)
            {
                ReplayRuntime.Pending = null;
                ReplayPlugin.LogError("无法确定关卡索引, 且关卡格子按钮不可用, 已取消这次回放");
                if (ReplayPlugin.Instance != null) ReplayPlugin.Instance.ShowToast(Lang.T("回放载入失败: 找不到关卡索引", "Replay load failed: level index not found"));
                return;
            }

            try
            {
                TFBGames.InputService input = ServiceLocator.GetService<TFBGames.InputService>();
                if (input != null) input.ChangeToGameplay();
            }
            catch (Exception e) { ReplayPlugin.LogWarning("切换游戏输入模式失败: " + e.Message); }

            // Last resort: switch input to gameplay and load the campaign level by index.
            CampaignPlayerDataHolder.LoadCampaignLevelWithIndex(index);
            ReplayPlugin.LogInfo("开始载入回放(手动流程): " + entry.timeText + " 索引=" + index + diag);
            ArmLoadWatchdog(level, index);
        }

        static void ArmLoadWatchdog(TABSCampaignLevelAsset level, int index)
        {
            // First check 2.5 s after the load request, in game time.
            _watchLevel = level;
            _watchIndex = index;
            _watchFails = 0;
            _watchAt = Time.time + 2.5f;
        }

        internal static void TickLoadWatchdog()
        {
            // Zero means idle. A running load postpones the check by 1 s, and reaching a campaign
            // game mode ends the watch. Otherwise it retries through OnLevelClicked or a custom
            // start, checking again 3 s later.
            if (_watchAt <= 0f) return;
            if (Time.time < _watchAt) return;

            bool loading = false;
            try { loading = TABSSceneManager.IsLoading; } catch { }
            if (loading)
            {
                _watchAt = Time.time + 1.0f;
                return;
            }

            bool inCampaignGame = false;
            try
            {
                BaseGameMode m = ReplayRuntime.GetCurrentGameMode();
                if (m is CampaignGameMode) inCampaignGame = true;
            }
            catch { }

            if (inCampaignGame)
            {
                _watchAt = 0f;
                return;
            }

            _watchFails++;
            // Gives up on the third failed check. Example: failures at about 2.5 s, 5.5 s and 8.5
            // s, with two retries in between, then the request is cancelled.
            if (_watchFails > 2)
            {
                _watchAt = 0f;
                ReplayRuntime.Pending = null;
                ClearEditMode();
                ReplayPlugin.LogError("多次尝试仍未能进入关卡, 已取消本次回放载入");
                if (ReplayPlugin.Instance != null) ReplayPlugin.Instance.ShowToast(Lang.T("回放载入失败: 未能进入关卡", "Replay load failed: could not enter level"));
                return;
            }

            ReplayPlugin.LogWarning("关卡尚未开始加载, 升级重试 (第 " + _watchFails + " 次)");
            CampaignLevelSelector sel = FindSelectorDeep();
            if (sel != null && _watchIndex >= 0)
            {
                try
                {
                    MethodInfo mi = sel.GetType().GetMethod("OnLevelClicked", BF_ALL);
                    if (mi != null) { mi.Invoke(sel, new object[] { _watchIndex }); _watchAt = Time.time + 3.0f; return; }
                }
                catch (Exception e) { ReplayPlugin.LogWarning("升级 OnLevelClicked 失败: " + e.Message); }
            }

            if (_watchLevel != null && IsCustomBrowserLevel(_watchLevel) && TryStartCustomBattle(_watchLevel))
            {
                ReplayPlugin.LogWarning("自制关重新直进重试 (第 " + _watchFails + " 次)");
                _watchAt = Time.time + 3.0f;
                return;
            }

            // No retry route was available, so the check simply repeats in 3 s.
            _watchAt = Time.time + 3.0f;
        }

        static bool IsCustomBrowserLevel(TABSCampaignLevelAsset level)
        {
            // Custom if any custom or mod flag is set or ModID is positive, or if the file path is
            // non-empty and does not start with "levels/" in any case. Example: "mods/x.level" is
            // custom, "Levels/a" is not.
            if (level == null) return false;
            try { if (level.IsCustomCampaignLevel) return true; } catch { }
            try { if (level.LocalClientOwnedCustomContent) return true; } catch { }
            try { if (level.IsModIOLevel) return true; } catch { }
            try { if (level.ModID > 0) return true; } catch { }
            string path;
            try
            {
                path = level.FilePath;
                if (!string.IsNullOrEmpty(path)
                    && !path.StartsWith("levels/", StringComparison.OrdinalIgnoreCase)
                    && !path.StartsWith("Levels/", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            return false;
        }

        static bool HasCustomBattleButton(GameObject go)
        {
            // Checks only the components on the object itself, by type name.
            if (go == null) return false;
            try
            {
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    if (c.GetType().Name == "CustomContentBattleButton") return true;
                }
            }
            catch { }
            return false;
        }

        static bool TryStartCustomBattle(TABSCampaignLevelAsset level)
        {
            // Registers the level, then loads the campaign scene, in that order. It returns true
            // once LoadCampaign runs without throwing; a mismatched current level is only logged.
            if (level == null) return false;
            try
            {
                // 同主菜单选关一样，先 ChangeToGameplay 再加载战役关卡.
                try
                {
                    TFBGames.InputService input = ServiceLocator.GetService<TFBGames.InputService>();
                    if (input != null) input.ChangeToGameplay();
                }
                catch (Exception e) { ReplayPlugin.LogWarning("切换游戏输入模式失败: " + e.Message); }

                // 先登记要打的关卡，再载入战役场景。
                CampaignPlayerDataHolder.StartedPlayingBattle(level);
                TABSSceneManager.LoadCampaign();

                TABSCampaignLevelAsset cur = null;
                try { cur = CampaignPlayerDataHolder.GetCurrentLevel(); } catch { }
                string want = ReplayRuntime.LevelKey(level);
                string got = cur == null ? null : ReplayRuntime.LevelKey(cur);
                if (cur == null || want != got)
                    ReplayPlugin.LogWarning("自制关进关后当前关卡与目标不一致(目标=" + want + " 当前=" + got + ")");
                return true;
            }
            catch (Exception e)
            {
                ReplayPlugin.LogError("自制关直进失败: " + e.Message);
                return false;
            }
        }

        static bool TryClickCellButton(GameObject cellGO)
        {
            // Custom cells are refused, since they use the direct start. The private m_Button is
            // preferred, then any child Button including inactive ones. A disabled button returns
            // false so other routes are tried.
            if (cellGO == null) return false;
            if (HasCustomBattleButton(cellGO))
                return false;
            try
            {
                CampaignSelectedCellUI cell = cellGO.GetComponent<CampaignSelectedCellUI>();
                Button btn = null;
                if (cell != null)
                {
                    FieldInfo f = typeof(CampaignSelectedCellUI).GetField("m_Button", BF_ALL);
                    if (f != null) btn = f.GetValue(cell) as Button;
                }
                if (btn == null)
                    btn = cellGO.GetComponentInChildren<Button>(true);
                if (btn == null) return false;
                if (!btn.interactable)
                {
                    ReplayPlugin.LogWarning("关卡格子按钮不可交互, 改用其它载入方式");
                    return false;
                }
                btn.onClick.Invoke();
                return true;
            }
            catch (Exception e)
            {
                ReplayPlugin.LogError("触发关卡按钮失败: " + e.Message);
                return false;
            }
        }

        static CampaignLevelSelector FindSelectorDeep()
        {
            // FindObjectOfType returns only active objects. The fallback also accepts an inactive
            // selector.
            try
            {
                CampaignLevelSelector one = UnityEngine.Object.FindObjectOfType(typeof(CampaignLevelSelector)) as CampaignLevelSelector;
                if (one != null) return one;

                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(CampaignLevelSelector));
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        CampaignLevelSelector s = all[i] as CampaignLevelSelector;
                        if (s != null) return s;
                    }
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("查找 CampaignLevelSelector 失败: " + e.Message); }
            return null;
        }

        /// <summary>
        /// Filled by OnBattleStarted and read by OnBattleWon. Each battle assigns new lists instead
        /// of clearing them, so a saved entry that references the previous lists is not changed.
        /// </summary>
        internal static List<ReplayUnitData> CapturedTeam0 = new List<ReplayUnitData>();
        internal static List<ReplayUnitData> CapturedTeam1 = new List<ReplayUnitData>();
        /// <summary>
        /// Cached placement brush shared by the lock tick, DisarmLock and MarkReturnAfterReplay.
        /// FindBrush refreshes it.
        /// </summary>
        static UnitPlacementBrush _brush;
        static PlacementUI _brushOwner;
        /// <summary>
        /// Time of the next watchdog check; zero means idle.
        /// </summary>
        static float _watchAt;
        static int _watchFails;
        static TABSCampaignLevelAsset _watchLevel;
        /// <summary>
        /// -1 means no index is known, so the watchdog skips the OnLevelClicked retry.
        /// </summary>
        static int _watchIndex = -1;
    }
}
