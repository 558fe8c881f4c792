/*
 * Holds the working state for one queued replay: the target level, the raw stored unit records per
 * team, the units resolved against blueprints, and the flags and counters that track application
 * progress and the timeout.
 */
using System.Collections.Generic;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace TabsLevelReplay
{
    /// <summary>已解析的待回放单位。</summary>
    internal class ResolvedUnit
    {
        internal Landfall.TABS.UnitBlueprint blueprint;
        /// <summary>
        /// Position and rotation are carried over per unit; rotation is a single angle, like the
        /// stored rot.
        /// </summary>
        internal Vector3 position;
        internal float rotation;
        internal bool campaignUnit;
    }
    internal class PendingReplay
    {
        internal string levelKey;
        internal TABSCampaignLevelAsset targetLevel;
        internal List<ResolvedUnit> team0;
        internal List<ResolvedUnit> team1;
        internal bool resolved;          // 单位列表是否已解析完成
        internal int skipped;            // 累计跳过的单位数
        internal int rescued;            // 累计捞回的单位数
        internal float expiresAt;        // 超时丢弃 (防卡死), REALTIME
        internal bool team0Applied;
        internal int editSeq;                        // 本次是「重制」某条录像
        /// <summary>
        /// Unresolved records as loaded, one list per team, created empty so they can be appended
        /// to without null checks.
        /// </summary>
        internal List<ReplayUnitData> raw0 = new List<ReplayUnitData>();
        internal List<ReplayUnitData> raw1 = new List<ReplayUnitData>();

        /// <summary>生成失败的单位。</summary>
        internal List<ReplayUnitData> failed0 = new List<ReplayUnitData>();
        /// <summary>
        /// Team-1 counterpart of failed0.
        /// </summary>
        internal List<ReplayUnitData> failed1 = new List<ReplayUnitData>();
        internal bool team1Applied;
        internal bool editMode;
    }
}
