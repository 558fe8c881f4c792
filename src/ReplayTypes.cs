using System;
using System.Collections.Generic;

namespace TabsLevelReplay
{
    /// <summary>
    /// 单个单位的录制数据。
    /// 用战役单位的「关卡排位索引」(unitId) 而不是 Unity instanceID 来标识, 因此回放时
    /// 可以把它映射到任意一个战役关卡上 —— 这正是「回到另一个地图的类似位置」的关键。
    /// </summary>
    [Serializable]
    public class ReplayUnitData
    {
        /// <summary>
        /// Written to the save file as a plain integer and parsed back with invariant culture; a
        /// field that fails to parse reads back as 0.
        /// </summary>
        public int modId;            // 创建者 Mod 编号 (codename)
        public int unitId;           // 单位在战役关卡里的排位索引
        public float x, y, z;        // 站位 (刷新前快照, 即你摆放时的位置)
        public float rot;            // 朝向 (Y 轴角度)
        public bool campaignUnit;    // 是否是战役单位 (决定回放时用哪条生成路径)
        public string unitName;      // 单位蓝图名 (仅用于人类可读的存档文件)
        public string assetName;     // 单位资源名 (调试用)
        /// <summary>
        /// Strings start empty rather than null. The store writes null and empty the same way and
        /// always reads both back as empty.
        /// </summary>
        public ReplayUnitData()
        {
            unitName = "";
            assetName = "";
        }
    }

    /// <summary>一条录像 (回放槽位)。</summary>
    [Serializable]
    public class ReplayEntryData
    {
        /// <summary>本关卡内的序号 (1..N)。每个关卡独立从 1 编号, 删除中间的录像后自动重排。</summary>
        public int seq;
        /// <summary>界面显示名 / 重命名后的名字。旧存档里没有这项, 载入后会按序号生成。</summary>
        public string name;
        /// <summary>录制时间 (文本, 如 "2026-07-09 21:30:05")。</summary>
        public string timeText;
        /// <summary>录制时所在的战役关卡名 (仅展示用)。</summary>
        public string levelName;
        /// <summary>1 = 界面显示名正好是「关卡名 + 序号」。关卡改名后用来跟着重编号。</summary>
        public int auto = 1;
        /// <summary>玩家队录制到的单位数。</summary>
        public int unitCountTeam0;
        /// <summary>敌方队录制到的单位数。</summary>
        public int unitCountTeam1;
        /// <summary>玩家队的单位列表。</summary>
        public List<ReplayUnitData> unitsTeam0 = new List<ReplayUnitData>();
        /// <summary>敌方队的单位列表。</summary>
        public List<ReplayUnitData> unitsTeam1 = new List<ReplayUnitData>();
        /// <summary>
        /// seq stays 0 until the store assigns it. A seq below 1 is written out as the entry's list
        /// position plus one.
        /// </summary>
        public ReplayEntryData()
        {
            name = "";
            timeText = "";
            levelName = "";
        }
    }

    /// <summary>一个战役关卡下的全部录像 (各关卡完全独立)。</summary>
    [Serializable]
    public class LevelReplaySet
    {
        /// <summary>关卡标识 (优先用关卡资源名, 没有就用关卡名)。</summary>
        public string key;
        /// <summary>关卡显示名 (告诉玩家这套录像属于哪个关卡)。</summary>
        public string levelName;
        /// <summary>下一个序号。</summary>
        public int nextSeq = 1;
        /// <summary>该关卡下的录像列表。</summary>
        public List<ReplayEntryData> entries = new List<ReplayEntryData>();
        /// <summary>
        /// Recompact resets nextSeq to entries.Count + 1 after every change, so it always tracks
        /// the list length and never keeps counting upward.
        /// </summary>
        public LevelReplaySet()
        {
            key = "";
            levelName = "";
        }
    }

    /// <summary>存档主体 (各关卡独立记录)。</summary>
    [Serializable]
    public class ReplayDatabase
    {
        /// <summary>创建本存档的 Mod 版本 (仅作参考)。</summary>
        public string modVersion = "1.0.0";
        /// <summary>按关卡分组的录像集合。</summary>
        public List<LevelReplaySet> levels = new List<LevelReplaySet>();
        /// <summary>
        /// modVersion is never written to the save file, so every loaded database carries this
        /// default.
        /// </summary>
        public ReplayDatabase()
        {
            modVersion = "1.0.0";
            levels = new List<LevelReplaySet>();
        }
    }

    /// <summary>缺失兵种 (存档里的兵种在游戏里已找不到): 显示名与数量。</summary>
    internal class MissingUnitInfo
    {
        public string displayName;
        public int count;
    }
}
