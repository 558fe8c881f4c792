/*
 * Harmony patches on game methods that let replay state held in ReplayEngine veto or follow up
 * those calls; a prefix returning false skips the original method, and returning true lets it run.
 * They stop campaign advancement and progress saving during replays, block manual restarts after a
 * looping replay's battle, ignore team clearing while the formation is locked, and reapply the
 * brush lock after each placement-brush update. An exception inside a prefix is logged, and the
 * original method then runs normally.
 */
using System;
using HarmonyLib;

namespace TabsLevelReplay
{
    // 部署笔刷: 每帧更新后强制施加阵型锁定
    [HarmonyPatch(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), "Update")]
    static class Patch_BrushUpdate
    {
        /// <summary>
        /// Runs after the brush's own Update, so the lock overrides whatever that frame changed;
        /// exceptions are discarded without logging.
        /// </summary>
        static void Postfix(Landfall.TABS.UnitPlacement.UnitPlacementBrush __instance)
        {
            try
            {
                ReplayEngine.ForceBrushLock(__instance);
            }
            catch { }
        }
    }

    // 回放战斗/询问模式下拦截战役推进到下一关
    [HarmonyPatch(typeof(CampaignPlayerDataHolder), "LoadNextCampaignLevel")]
    static class Patch_LoadNextCampaignLevel
    {
        static bool Prefix()
        {
            try
            {
                bool hold = ReplayEngine._holdNextLevel;
                // The real level load proceeds only when neither replay suppression nor the hold
                // flag is set.
                if (!ReplayEngine.CampaignFlowSuppressed() && !hold) return true;
                // Every blocked path records the block before choosing which message or follow-up
                // applies.
                ReplayEngine._campaignBlocked = true;
                if (hold && !ReplayEngine.InReplayReturnFlow())
                {
                    ReplayPlugin.LogInfo("询问提示: 先按住『进入下一关』, 等玩家对表格作答");
                    return false; // 拦截, 等玩家决定继续
                }
                // With hold set and a replay returning, execution skips the earlier branch and
                // comes here, so the return flow takes precedence.
                if (ReplayEngine.InReplayReturnFlow())
                {
                    // 回放结束: 阻止战役推进, 记下"等玩家决定退出"
                    ReplayEngine.MarkReturnAfterReplay();
                }
                else
                {
                    ReplayPlugin.LogInfo("回放战斗: 已结束后延迟拦截 LoadNextCampaignLevel (不推进战役进度)");
                }
                return false;
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogError("LoadNextCampaignLevel 补丁异常: " + ex);
            }
            // Reached only after an exception, so a failed check falls back to the game's normal
            // advance.
            return true;
        }
    }

    // 战斗结束后且回放循环进行中: 屏蔽手动重开, 交给自动重开流程
    [HarmonyPatch(typeof(Landfall.TABS.GameMode.BaseGameMode), "RestartMatch")]
    static class Patch_RestartMatch
    {
        static bool Prefix(Landfall.TABS.GameMode.BaseGameMode __instance)
        {
            try
            {
                if (ReplayEngine._restartByUs) return true;              // 自动重开自己放行
                bool over = false;
                // If reading MatchOver throws, the match counts as not over and the restart is
                // allowed.
                try { over = __instance.MatchOver; } catch { }
                // Blocking needs both a finished match and an active loop, so a restart pressed
                // mid-battle during a loop still goes through.
                bool loopActive = ReplayEngine.InReplayReturnFlow() || ReplayEngine._loopEntry != null;
                if (over && loopActive)
                {
                    ReplayPlugin.LogInfo("回放循环: 结束后按了重开/停止键 —— 交给自动重开流程, 已屏蔽");
                    return false;
                }
            }
            catch (Exception ex) { ReplayPlugin.LogError("RestartMatch 补丁异常: " + ex); }
            return true;
        }
    }

    // 回放战斗中不写入战役进度
    [HarmonyPatch(typeof(CampaignPlayerDataHolder), "CompletedCurrentLevel")]
    static class Patch_CompletedCurrentLevel
    {
        static bool Prefix()
        {
            try
            {
                if (ReplayEngine.CampaignFlowSuppressed())
                {
                    ReplayPlugin.LogInfo("回放战斗: 跳过战役进度写入(不解锁下一关/不计连胜)");
                    return false;
                }
            }
            catch (Exception ex) { ReplayPlugin.LogError("CompletedCurrentLevel 补丁异常: " + ex); }
            return true;
        }
    }

    // 阵型锁定时忽略清空单位
    [HarmonyPatch(typeof(Landfall.TABS.PlacementUI), "ClearTeam")]
    static class Patch_PlacementClearTeam
    {
        static bool Prefix()
        {
            try
            {
                if (ReplayEngine.IsFormationLocked())
                {
                    ReplayPlugin.LogInfo("阵型已锁定: 忽略清空单位的请求");
                    // The log entry is written either way; the toast needs a live plugin instance.
                    if (ReplayPlugin.Instance != null)
                        ReplayPlugin.Instance.ShowToast(Lang.T("阵型已锁定, 不能修改阵容", "Formation locked — you can't change the army"));
                    return false;
                }
            }
            catch (Exception ex) { ReplayPlugin.LogError("ClearTeam 补丁异常: " + ex); }
            return true;
        }
    }
}
