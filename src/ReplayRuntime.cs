/*
 * Turns campaign levels into string keys, pulls readable names from level assets and UI cells,
 * captures a team's placed layout as plain unit records, and later resolves those records back
 * into unit blueprints through a chain of ID, name and asset-name lookups. Resolved units are
 * packed into layout arrays. Records that still fail can borrow the blueprint of the nearest unit
 * in the level's original layout. The Harmony patches at the end forward scene loads, battle
 * start, winner decision, placement entry and layout placement to ReplayEngine, and the
 * PlaceLayout prefix can swap the array being placed. One cached blueprint array is shared by the
 * asset scans and is cleared at the start of each ResolveUnits call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TabsLevelReplay
{
    internal static class ReplayRuntime
    {
        /// <summary>
        /// Shared state with no assignment anywhere in this class; it is read and written from
        /// outside.
        /// </summary>
        internal static PendingReplay Pending;
        internal static bool AppliedThisBattle;
        internal static bool ReplayLevelActive;

        /// <summary>
        /// Filled lazily by ScanAssets or FindTwinByName from Resources.FindObjectsOfTypeAll. It is
        /// set back to null by ResetAssetCache, so blueprints loaded later show up on the next
        /// scan.
        /// </summary>
        static UnityEngine.Object[] _bpCache;

        /// <summary>
        /// Returns true only when at least one of the two fields is nonzero, so a DatabaseID with
        /// both fields zero counts as having no ID. If reading the fields throws, the error is
        /// logged and both outputs stay 0.
        /// </summary>
        internal static bool TryGetGuidInts(DatabaseID id, out int modId, out int unitId)
        {
            modId = 0; unitId = 0;
            try { modId = id.m_modID; unitId = id.m_ID; return modId != 0 || unitId != 0; }
            catch (Exception e) { ReplayPlugin.LogError("读取 DatabaseID 失败: " + e.Message); }
            return false;
        }

        /// <summary>
        /// With IDs it yields "mod:unit"; for example, mod 5 and unit 12 give "5:12". Without a
        /// usable ID it yields "name:" plus the fallback name, or "?" when that is null.
        /// </summary>
        internal static string MakeKey(DatabaseID id, string fallbackName)
        {
            int modId, unitId;
            if (TryGetGuidInts(id, out modId, out unitId)) return modId + ":" + unitId;
            return "name:" + (fallbackName ?? "?");
        }

        /// <summary>
        /// The result is the campaign-scoped key when a mod ID was found and the base key
        /// otherwise. It is null only when LevelKeys returns an empty array.
        /// </summary>
        internal static string LevelKey(TABSCampaignLevelAsset level)
        {
            string[] keys = LevelKeys(level);
            return keys.Length > 0 ? keys[0] : null;
        }

        // 关卡 ID 优先级：GUID > 名字 > 文件路径 > 对象实例ID (兜底，兼容没有 ID 的关卡)
        internal static string[] LevelKeys(TABSCampaignLevelAsset level)
        {
            if (level == null) return new string[0];
            string baseKey = null;
            try
            {
                DatabaseEntity entity = level.Entity;
                if (entity != null)
                {
                    int m, u;
                    if (TryGetGuidInts(entity.GUID, out m, out u)) baseKey = m + ":" + u;
                    else if (!string.IsNullOrEmpty(entity.Name)) baseKey = "name:" + entity.Name;
                }
            }
            catch (Exception e) { ReplayPlugin.LogError("读取关卡 ID 失败: " + e.Message); }
            // Used when neither the GUID nor the entity name gave a key. It tries the asset's file
            // path and then the Unity instance ID, which only identifies the object within the
            // current session.
            if (string.IsNullOrEmpty(baseKey))
            {
                string fp = null;
                try { fp = level.FilePath; } catch { }
                if (!string.IsNullOrEmpty(fp)) baseKey = "file:" + fp;
                else
                {
                    // If even the instance ID throws, the level gets no keys at all.
                    try { baseKey = "obj:" + level.GetInstanceID(); } catch { return new string[0]; }
                }
            }
            // 战役级作用域键，降低重名关卡互串。
            int modId = 0;
            try
            {
                // Only a custom or mod campaign supplies its ModID. Otherwise the level's own
                // ModID is used if it is a custom-campaign or mod.io level. Any exception leaves
                // modId at 0, which yields the unscoped key alone.
                TABSCampaignAsset c = CampaignPlayerDataHolder.SelectedCampaign;
                if (c != null) { if (c.IsCustomCampaign || c.IsModCampaign) modId = c.ModID; }
                if (modId == 0) { if (level.IsCustomCampaignLevel || level.IsModIOLevel) modId = level.ModID; }
            }
            catch { }
            if (modId != 0)
            {
                string scoped = "w" + modId + "|" + baseKey;
                return new string[] { scoped, baseKey };
            }
            return new string[] { baseKey };
        }

        /// <summary>
        /// Reference equality is tried first. Then it compares LevelKey values, which catches a
        /// different instance of the same level. Both sides' keys are built under the same selected
        /// campaign, so any campaign-supplied scope prefix matches. It returns -1 when no campaign
        /// is selected, the list is empty, nothing matches, or a lookup throws.
        /// </summary>
        internal static int FindIndexInCurrentCampaign(TABSCampaignLevelAsset level)
        {
            if (level == null) return -1;
            try
            {
                if (CampaignPlayerDataHolder.SelectedCampaign == null) return -1;
                TABSCampaignLevelAsset[] levels = CampaignPlayerDataHolder.GetLevelsInCurrentCampaign();
                if (levels == null || levels.Length == 0) return -1;

                for (int i = 0; i < levels.Length; i++) if (levels[i] == level) return i;

                string key = LevelKey(level);
                if (string.IsNullOrEmpty(key)) return -1;
                for (int i = 0; i < levels.Length; i++)
                {
                    var l = levels[i];
                    if (l == null || LevelKey(l) != key) continue;

                    return i;
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("查询战役关卡索引失败: " + e.Message); }
            return -1;
        }

        // 从界面文本组件读显示名
        internal static string CellDisplayName(GameObject cellGO)
        {
            // TextMeshPro texts, including those on inactive children, are tried first. Legacy UI
            // Text is read only when no TextMeshPro text yields a usable name. Errors in either
            // stage are swallowed and lead to the next stage or to null.
            if (cellGO == null) return null;
            try
            {
                TextMeshProUGUI[] tmps = cellGO.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (tmps != null && tmps.Length > 0)
                {
                    string s = PickNameText(tmps);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            try
            {
                Text[] texts = cellGO.GetComponentsInChildren<Text>(true);
                if (texts != null && texts.Length > 0)
                {
                    string s = PickNameText(texts);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Keeps the longest cleaned text that passes IsUsableName. On equal lengths the earlier
        /// component wins, because the comparison is strict.
        /// </summary>
        private static string PickNameText(TextMeshProUGUI[] list)
        {
            string best = null;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null) continue;
                string t = CleanDisplay(list[i].text);
                if (!IsUsableName(t)) continue;
                if (best == null || t.Length > best.Length) best = t;
            }
            return best;
        }

        /// <summary>
        /// Same longest-usable-text rule as the TextMeshPro overload, applied to legacy Text
        /// components.
        /// </summary>
        private static string PickNameText(Text[] list)
        {
            string best = null;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null) continue;
                string t = CleanDisplay(list[i].text);
                if (!IsUsableName(t)) continue;
                if (best == null || t.Length > best.Length) best = t;
            }
            return best;
        }

        /// <summary>
        /// Removes markup tags and turns CR, LF and tab into spaces. It then repeats the
        /// double-space replacement until no run of spaces is left, and trims. For example,
        /// "&lt;b&gt;Ancient\n\n  Shogun&lt;/b&gt;" becomes "Ancient Shogun".
        /// </summary>
        private static string CleanDisplay(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = StripTags(s).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            return s.Trim();
        }

        /// <summary>
        /// Accepts only 2 to 80 characters containing at least one letter. It also rejects
        /// localization-key-like strings and anything with '%'. For example, "Win 50%" is rejected
        /// for the percent sign and "LEVEL_3" for looking like a key.
        /// </summary>
        private static bool IsUsableName(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (s.Length < 2 || s.Length > 80) return false;
            bool hasLetter = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetter(c)) { hasLetter = true; break; }
            }
            if (!hasLetter) return false;
            if (LooksLikeKey(s)) return false;
            if (s.IndexOf('%') >= 0) return false;
            return true;
        }

        internal static string LevelName(TABSCampaignLevelAsset level)
        {
            return LevelName(level, null);
        }

        // 名字兜底
        internal static string LevelName(TABSCampaignLevelAsset level, GameObject cellGO)
        {
            if (level == null) return "未知关卡";
            string raw = null;
            try { DatabaseEntity entity = level.Entity; if (entity != null) raw = entity.Name; }
            catch { }
            if (string.IsNullOrEmpty(raw)) return "未知关卡";

            string name = raw;
            try
            {
                string localized = Localizer.GetSinglePhrase(raw, new string[0]);
                if (!string.IsNullOrEmpty(localized) && localized != raw) name = localized;
            }
            catch { }
            name = StripTags(name).Trim();
            if (LooksLikeKey(name)) name = PrettifyKey(name);
            name = Shorten(name, 46);
            if (!string.IsNullOrEmpty(name)) return name;
            return "未知关卡";
        }

        /// <summary>
        /// Applies the same cleanup as LevelName, without localization, to a name that was stored
        /// earlier. Null or empty input is returned unchanged.
        /// </summary>
        internal static string SanitizeStoredName(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = StripTags(s).Trim();
            if (LooksLikeKey(s)) s = PrettifyKey(s);
            s = Shorten(s, 46);
            return s;
        }

        /// <summary>
        /// Keeps max-1 characters, trims trailing whitespace and adds one ellipsis character, so
        /// the result never exceeds max. For example, a 50-character name with max 46 becomes 45
        /// characters plus "…". A max below 4 disables shortening.
        /// </summary>
        internal static string Shorten(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || max < 4 || s.Length <= max) return s;
            return s.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Drops every character from '&lt;' through the next '&gt;', so an unclosed '&lt;' drops
        /// the rest of the string. If nothing remains, for instance with a string that is only
        /// tags, the original string is returned untouched.
        /// </summary>
        internal static string StripTags(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') { inTag = true; continue; }
                if (c == '>') { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            string res = sb.ToString().Trim();
            return string.IsNullOrEmpty(res) ? s : res;
        }

        /// <summary>
        /// True for strings with no space, at least one underscore and no lowercase ASCII letter.
        /// For example, "CAMPAIGN_LEVEL_3" passes, while "Level_3" and "NEW LEVEL" do not.
        /// </summary>
        internal static bool LooksLikeKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (s.IndexOf(' ') >= 0) return false;
            if (s.IndexOf('_') < 0) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 'a' && c <= 'z') return false;
            }
            return true;
        }

        /// <summary>
        /// The three Replace calls remove those fragments anywhere in the string, not only at the
        /// start. For example, "CAMPAIGN_LEVEL_FARMER_RAID" becomes "FARMER_RAID", then "FARMER
        /// RAID", then "Farmer Raid".
        /// </summary>
        internal static string PrettifyKey(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Replace("CAMPAIGN_LEVEL_", "").Replace("CAMPAIGN_", "").Replace("LEVEL_", "");
            s = s.Replace('_', ' ').Trim();
            try { s = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant()); }
            catch { }
            return s;
        }

        internal static void ResetAssetCache() { _bpCache = null; }

        // 兵种解析
        internal static UnitBlueprint ResolveBlueprint(int modId, int unitId, string unitName, string assetName)
        {
            LandfallUnitDatabase db = null;
            try { db = LandfallUnitDatabase.GetDatabase(); }
            catch (Exception e) { ReplayPlugin.LogWarning("取单位数据库失败: " + e.Message); }

            if (db != null)
            {
                // 1) 精确 ID
                try { UnitBlueprint bp = db.GetUnitByIDs(unitId, modId); if (bp != null) return bp; }
                catch { }
                // 2) 引擎原生按名字
                if (!string.IsNullOrEmpty(unitName))
                {
                    try { UnitBlueprint bp = db.GetUnitByName(unitName); if (bp != null) return bp; }
                    catch { }
                }
                // 3) 扫描数据库（名字完全匹配）
                UnitBlueprint found = ScanList(db.UnitList, modId, unitId, unitName, assetName, false);
                if (found != null) return found;
            }

            // 4) 全局资源扫描
            UnitBlueprint exactAsset = ScanAssets(modId, unitId, unitName, assetName, false);
            if (exactAsset != null) return exactAsset;

            // 5) 模糊匹配兜底（名字允许大小写差异 / 包含）
            if (db != null)
            {
                UnitBlueprint fuzzyListed = ScanList(db.UnitList, modId, unitId, unitName, assetName, true);
                if (fuzzyListed != null) return fuzzyListed;
            }
            UnitBlueprint fuzzyAsset = ScanAssets(modId, unitId, unitName, assetName, true);
            if (fuzzyAsset != null) return fuzzyAsset;

            ReplayPlugin.LogWarning("兵种解析失败: id=" + modId + ":" + unitId + " 名字=" + unitName + " 资产=" + assetName);
            return null;
        }

        /// <summary>
        /// Returns the first matching blueprint in enumeration order and skips entries that are not
        /// UnitBlueprint. An exception during enumeration ends the scan with null.
        /// </summary>
        private static UnitBlueprint ScanList(IEnumerable<IDatabaseEntity> list, int modId, int unitId, string unitName, string assetName, bool fuzzy)
        {
            if (list == null) return null;
            try
            {
                foreach (var item in list)
                {
                    if (item == null) continue;
                    UnitBlueprint bp = item as UnitBlueprint;
                    if (bp == null) continue;
                    if (Matches(bp, modId, unitId, unitName, assetName, fuzzy)) return bp;
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("遍历单位数据库失败: " + e.Message); }
            return null;
        }

        private static UnitBlueprint ScanAssets(int modId, int unitId, string unitName, string assetName, bool fuzzy)
        {
            try
            {
                // The cache covers all UnitBlueprint objects loaded at the time of the first scan
                // since the last reset, including ones not listed in the database.
                if (_bpCache == null) _bpCache = Resources.FindObjectsOfTypeAll(typeof(UnitBlueprint));
                if (_bpCache == null) return null;
                for (int i = 0; i < _bpCache.Length; i++)
                {
                    UnitBlueprint bp = _bpCache[i] as UnitBlueprint;
                    if (bp == null) continue;
                    if (Matches(bp, modId, unitId, unitName, assetName, fuzzy)) return bp;
                }
            }
            catch (Exception e) { ReplayPlugin.LogWarning("扫描 UnitBlueprint 资源失败: " + e.Message); }
            return null;
        }

        /// <summary>
        /// The checks run in order. The first is a GUID match, tried only when a nonzero ID was
        /// requested. The second is the entity name: exact, or in fuzzy mode a case-insensitive or
        /// containment match. The last is the normalized asset name, which is checked even when the
        /// blueprint has no entity.
        /// </summary>
        private static bool Matches(UnitBlueprint bp, int modId, int unitId, string unitName, string assetName, bool fuzzy)
        {
            if (bp == null) return false;
            DatabaseEntity entity = null;
            try { entity = bp.Entity; } catch { }
            if (entity != null)
            {
                if (modId != 0 || unitId != 0)
                {
                    try
                    {
                        int m, u;
                        if (TryGetGuidInts(entity.GUID, out m, out u) && m == modId && u == unitId) return true;
                    }
                    catch { }
                }
                string n1 = entity.Name;
                if (!string.IsNullOrEmpty(unitName) && !string.IsNullOrEmpty(n1))
                {
                    if (n1 == unitName) return true;
                    if (fuzzy)
                    {
                        if (string.Equals(n1, unitName, StringComparison.OrdinalIgnoreCase)) return true;
                        // Containment is one-way: the stored name must appear inside the
                        // candidate's name. For example, "Archer" matches "Longbow Archer", but
                        // not the other way round.
                        if (n1.IndexOf(unitName, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
                }
            }
            string n2 = null;
            try { n2 = bp.name; } catch { }
            if (!string.IsNullOrEmpty(assetName) && !string.IsNullOrEmpty(n2))
            {
                string na = NormalizeName(assetName);
                string nb = NormalizeName(n2);
                if (na == nb) return true;
                // Fuzzy asset-name containment applies only to search names of 4 or more
                // characters. Shorter names match only exactly.
                if (fuzzy && na.Length >= 4 && nb.IndexOf(na, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the two spellings "(Clone)" and "(clone)" are removed before trimming. For example,
        /// "Knight(Clone) " becomes "Knight".
        /// </summary>
        internal static string NormalizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("(Clone)", "").Replace("(clone)", "").Trim();
        }

        // 按资源名查找同名兵种
        internal static UnitBlueprint FindTwinByName(string assetName, UnitBlueprint exclude)
        {
            if (string.IsNullOrEmpty(assetName)) return null;
            try
            {
                if (_bpCache == null) _bpCache = Resources.FindObjectsOfTypeAll(typeof(UnitBlueprint));
                if (_bpCache == null) return null;
                string target = NormalizeName(assetName);
                for (int i = 0; i < _bpCache.Length; i++)
                {
                    UnitBlueprint bp = _bpCache[i] as UnitBlueprint;
                    if (bp == null || bp == exclude) continue;
                    string n; try { n = NormalizeName(bp.name); } catch { continue; }
                    if (n == target) return bp;
                }
            }
            catch { }
            return null;
        }

        // 缺失兵种: 两队里解析不到兵种的单位, 按显示名分组计数
        internal static List<MissingUnitInfo> AnalyzeMissing(ReplayEntryData entry)
        {
            var list = new List<MissingUnitInfo>();
            if (entry == null) return list;
            var all = new List<ReplayUnitData>();
            if (entry.unitsTeam0 != null) all.AddRange(entry.unitsTeam0);
            if (entry.unitsTeam1 != null) all.AddRange(entry.unitsTeam1);
            foreach (ReplayUnitData d in all)
            {
                if (d == null || ResolveBlueprint(d.modId, d.unitId, d.unitName, d.assetName) != null) continue;
                string name = SanitizeStoredName(d.unitName) ?? "";
                MissingUnitInfo info = list.Find(m => m.displayName == name);
                if (info == null) { info = new MissingUnitInfo { displayName = name }; list.Add(info); }
                info.count++;
            }
            return list;
        }

        // 阵型抓取
        internal static List<ReplayUnitData> CaptureTeam(TeamLayouts layouts, Team team)
        {
            var list = new List<ReplayUnitData>();
            if (layouts == null) return list;
            try
            {
                List<TABSCampaignLevelAsset.TABSLayoutUnit> src = layouts.GetTeamLayout(team);
                if (src == null) return list;
                for (int i = 0; i < src.Count; i++)
                {
                    TABSCampaignLevelAsset.TABSLayoutUnit u = src[i];
                    if (u == null) continue;
                    UnitBlueprint bp = u.m_unitBlueprint;
                    if (bp == null) continue;

                    var d = new ReplayUnitData();
                    d.x = u.m_position.x;
                    d.y = u.m_position.y;
                    d.z = u.m_position.z;
                    d.rot = u.Rotation;
                    d.campaignUnit = u.CampaignUnit;

                    try { d.assetName = bp.name ?? ""; } catch { }
                    try
                    {
                        DatabaseEntity entity = bp.Entity;
                        if (entity != null)
                        {
                            int m, uu;
                            if (TryGetGuidInts(entity.GUID, out m, out uu)) { d.modId = m; d.unitId = uu; }
                            d.unitName = entity.Name ?? "";
                        }
                    }
                    catch { }

                    // 双胞胎兜底
                    if (d.modId == 0 && d.unitId == 0)
                    {
                        // When the captured blueprint has no ID, the IDs are borrowed from another
                        // loaded blueprint with the same asset name. The twin's name is used only
                        // if no name was read yet.
                        try
                        {
                            UnitBlueprint twin = FindTwinByName(d.assetName, bp);
                            if (twin != null)
                            {
                                DatabaseEntity de = twin.Entity;
                                if (de != null)
                                {
                                    int m, uu;
                                    if (TryGetGuidInts(de.GUID, out m, out uu)) { d.modId = m; d.unitId = uu; }
                                    if (string.IsNullOrEmpty(d.unitName) && de.Name != null) d.unitName = de.Name;
                                }
                            }
                        }
                        catch { }
                    }

                    list.Add(d);
                }
            }
            catch (Exception e) { ReplayPlugin.LogError("抓取阵型失败: " + e.Message); }
            return list;
        }

        // 战斗阵型重建
        internal static List<ResolvedUnit> ResolveUnits(List<ReplayUnitData> data, string teamLabel,
                                                        out int skipped, out List<ReplayUnitData> failed)
        {
            skipped = 0;
            failed = new List<ReplayUnitData>();
            var list = new List<ResolvedUnit>();
            if (data == null) return list;

            ResetAssetCache();
            int unresolved = 0, broken = 0, repaired = 0;
            for (int i = 0; i < data.Count; i++)
            {
                ReplayUnitData d = data[i];
                if (d == null) { skipped++; continue; }
                UnitBlueprint bp = ResolveBlueprint(d.modId, d.unitId, d.unitName, d.assetName);
                if (bp == null) { unresolved++; skipped++; failed.Add(d); continue; }

                bool unusable = false;
                // If reading HasMissingComponents throws, the blueprint is treated as unusable.
                try { unusable = bp.HasMissingComponents; } catch { unusable = true; }
                // A blueprint without a turn curve is repaired in place. If the repair does not
                // produce a curve, the unit is dropped as broken.
                if (!unusable && bp.TurnSpeedCurve == null)
                {
                    if (RepairTurnCurve(bp)) repaired++;
                    else unusable = true;
                }
                if (unusable) { broken++; skipped++; failed.Add(d); continue; }

                var r = new ResolvedUnit();
                r.blueprint = bp;
                r.position = new Vector3(d.x, d.y, d.z);
                // A rotation approximately equal to 0 is stored as 0.01. RescueFromOriginal
                // applies the same rule.
                r.rotation = Mathf.Approximately(d.rot, 0f) ? 0.01f : d.rot;
                r.campaignUnit = d.campaignUnit;
                list.Add(r);
            }
            if (unresolved > 0 || broken > 0 || repaired > 0)
                ReplayPlugin.LogWarning("阵型重建 " + teamLabel + ": 可放置 " + list.Count + " 个, 跳过 "
                                        + (unresolved + broken) + " 个 (找不到兵种 " + unresolved + ", 资源损坏 " + broken + ")"
                                        + (repaired > 0 ? ", 修补转向曲线 " + repaired + " 个" : ""));
            return list;
        }

        /// <summary>
        /// First gives the blueprint the database's default turning data if it has none. If the
        /// curve is still null, it builds a flat curve with value 1 at times 0 and 1. The curve is
        /// written into turningData when that exists, or into the turnSpeedCurve field otherwise.
        /// The result re-reads the TurnSpeedCurve property, so true means the property is now
        /// non-null.
        /// </summary>
        internal static bool RepairTurnCurve(UnitBlueprint bp)
        {
            if (bp == null) return false;
            try
            {
                if (bp.turningData == null)
                {
                    try
                    {
                        LandfallUnitDatabase db = LandfallUnitDatabase.GetDatabase();
                        if (db != null && db.defaultTurningData != null) bp.turningData = db.defaultTurningData;
                    }
                    catch { }
                }
                if (bp.TurnSpeedCurve == null)
                {
                    AnimationCurve c = new AnimationCurve();
                    c.AddKey(new Keyframe(0f, 1f));
                    c.AddKey(new Keyframe(1f, 1f));
                    if (bp.turningData != null) bp.turningData.TurnSpeedCurve = c;
                    else if (bp.turnSpeedCurve == null) bp.turnSpeedCurve = c;
                }
                string n = "?";
                try { if (bp.Entity != null && bp.Entity.Name != null) n = bp.Entity.Name; } catch { }
                ReplayPlugin.LogWarning("兵种 [" + n + "] 缺少转向曲线, 已补写默认曲线");
                return bp.TurnSpeedCurve != null;
            }
            catch (Exception e) { ReplayPlugin.LogError("修补转向曲线失败: " + e.Message); }
            return false;
        }

        /// <summary>
        /// Builds one layout entry per resolved unit, in the same order. Null or empty input yields
        /// an empty array.
        /// </summary>
        internal static TABSCampaignLevelAsset.TABSLayoutUnit[] BuildLayoutArray(List<ResolvedUnit> units)
        {
            if (units == null || units.Count == 0) return new TABSCampaignLevelAsset.TABSLayoutUnit[0];
            var arr = new TABSCampaignLevelAsset.TABSLayoutUnit[units.Count];
            for (int i = 0; i < units.Count; i++)
            {
                ResolvedUnit r = units[i];
                TABSCampaignLevelAsset.TABSLayoutUnit u = new TABSCampaignLevelAsset.TABSLayoutUnit();
                u.m_unitBlueprint = r.blueprint;
                u.m_position = r.position;
                u.Rotation = r.rotation;
                u.CampaignUnit = r.campaignUnit;
                arr[i] = u;
            }
            return arr;
        }

        // 失败单位兜底
        internal static TABSCampaignLevelAsset.TABSLayoutUnit[] RescueFromOriginal(
            TABSCampaignLevelAsset.TABSLayoutUnit[] built, List<ReplayUnitData> failed,
            TABSCampaignLevelAsset.TABSLayoutUnit[] original, Team team, out int rescuedCount)
        {
            rescuedCount = 0;
            // With nothing failed, or no original layout to compare against, the built array
            // itself is returned as is.
            if (failed == null || failed.Count == 0) return built;
            if (original == null || original.Length == 0)
            {
                ReplayPlugin.LogWarning("阵型兜底: " + failed.Count + " 个单位无法解析, 且关卡没有可参照的原阵型");
                return built;
            }
            int rescued = 0;
            var merged = new List<TABSCampaignLevelAsset.TABSLayoutUnit>();
            // Built entries come first in the merged result, with nulls dropped; rescued units are
            // appended after them.
            if (built != null) for (int i = 0; i < built.Length; i++) if (built[i] != null) merged.Add(built[i]);

            for (int i = 0; i < failed.Count; i++)
            {
                ReplayUnitData data = failed[i];
                if (data == null) continue;
                TABSCampaignLevelAsset.TABSLayoutUnit best = null;
                float bestDist = 9999f;
                for (int j = 0; j < original.Length; j++)
                {
                    TABSCampaignLevelAsset.TABSLayoutUnit o = original[j];
                    if (o == null || o.m_unitBlueprint == null) continue;
                    float dx = o.m_position.x - data.x, dz = o.m_position.z - data.z;
                    float dist = dx * dx + dz * dz;
                    // The strict comparison keeps the earlier original unit when two are equally
                    // close.
                    if (dist < bestDist) { bestDist = dist; best = o; }
                }
                if (best == null || bestDist > 12.25f) continue;

                var u = new TABSCampaignLevelAsset.TABSLayoutUnit();
                u.m_unitBlueprint = best.m_unitBlueprint;
                u.m_position = new Vector3(data.x, data.y, data.z);
                u.Rotation = Mathf.Approximately(data.rot, 0f) ? 0.01f : data.rot;
                u.CampaignUnit = data.campaignUnit;
                merged.Add(u);
                rescued++;
            }
            // Red is logged with one side label and every other team with the other.
            if (rescued > 0)
                ReplayPlugin.LogInfo("阵型兜底 " + (team == Team.Red ? "我方" : "敌方")
                                     + ": 就近复用关卡原兵种 " + rescued + "/" + failed.Count + " 个");
            else
                ReplayPlugin.LogWarning("阵型兜底 " + (team == Team.Red ? "我方" : "敌方")
                                        + ": " + failed.Count + " 个单位附近都没有可参照的原兵种, 只能跳过");
            rescuedCount = rescued;
            return merged.ToArray();
        }

        /// <summary>
        /// Asks the service locator first. It falls back to a scene search for a GameModeService
        /// when the locator throws or has no current mode. The fallback may still return null if
        /// that service has no mode.
        /// </summary>
        internal static BaseGameMode GetCurrentGameMode()
        {
            try
            {
                GameModeService gms = ServiceLocator.GetService<GameModeService>();
                if (gms != null && gms.CurrentGameMode != null) return gms.CurrentGameMode;
            }
            catch (Exception e) { ReplayPlugin.LogWarning("ServiceLocator 取 GameModeService 失败: " + e.Message); }
            try
            {
                GameModeService gms = UnityEngine.Object.FindObjectOfType(typeof(GameModeService)) as GameModeService;
                if (gms != null) return gms.CurrentGameMode;
            }
            catch (Exception e) { ReplayPlugin.LogError("获取 GameModeService 失败: " + e.Message); }
            return null;
        }
    }

    // Harmony 补丁区
    [HarmonyPatch(typeof(TABSSceneManager), "LoadMap")]
    static class Patch_LoadMap
    {
        /// <summary>
        /// Runs before TABSSceneManager.LoadMap. Exceptions are logged here, so they never
        /// propagate into the game's method.
        /// </summary>
        static void Prefix() { try { ReplayEngine.NoteSceneLoad("LoadMap"); } catch (Exception e) { ReplayPlugin.LogError("LoadMap 补丁异常: " + e); } }
    }

    [HarmonyPatch(typeof(TABSSceneManager), "ReloadMap")]
    static class Patch_ReloadMap
    {
        /// <summary>
        /// Same forwarding as the LoadMap prefix, but before ReloadMap.
        /// </summary>
        static void Prefix() { try { ReplayEngine.NoteSceneLoad("ReloadMap"); } catch (Exception e) { ReplayPlugin.LogError("ReloadMap 补丁异常: " + e); } }
    }

    [HarmonyPatch(typeof(CampaignGameMode), "OnEnterBattleState")]
    static class Patch_CampaignOnEnterBattleState
    {
        /// <summary>
        /// Runs after the campaign mode enters its battle state.
        /// </summary>
        static void Postfix() { try { ReplayEngine.OnBattleStarted(); } catch (Exception e) { ReplayPlugin.LogError("OnEnterBattleState 补丁异常: " + e); } }
    }

    [HarmonyPatch(typeof(CampaignGameMode), "OnWinnerDecided")]
    static class Patch_CampaignOnWinnerDecided
    {
        /// <summary>
        /// Harmony binds winningTeam by name to the patched method's argument of the same name.
        /// </summary>
        static void Postfix(Team winningTeam) { try { ReplayEngine.OnBattleWon(winningTeam); } catch (Exception e) { ReplayPlugin.LogError("OnWinnerDecided 补丁异常: " + e); } }
    }

    [HarmonyPatch(typeof(CampaignGameMode), "OnEnterPlacementState")]
    static class Patch_CampaignOnEnterPlacementState
    {
        /// <summary>
        /// Runs before placement begins, and __instance supplies the campaign mode that is entering
        /// it.
        /// </summary>
        static void Prefix(CampaignGameMode __instance) { try { ReplayEngine.OnBeforeEnterPlacement(__instance); } catch (Exception e) { ReplayPlugin.LogError("OnEnterPlacementState 补丁异常: " + e); } }
    }

    [HarmonyPatch(typeof(UnitPlacementBrush), "PlaceLayout")]
    static class Patch_PlaceLayout
    {
        /// <summary>
        /// Because layout is passed by ref, SubstituteLayout can replace the array that PlaceLayout
        /// then places for the given team.
        /// </summary>
        static void Prefix(ref TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team)
        {
            try { ReplayEngine.SubstituteLayout(ref layout, team); } catch (Exception e) { ReplayPlugin.LogError("PlaceLayout 补丁异常: " + e); }
        }

        static void Postfix()
        {
            // Runs after PlaceLayout completes. Errors are logged and not rethrown.
            try { ReplayEngine.AfterPlaceLayout(); } catch (Exception e) { ReplayPlugin.LogError("PlaceLayout Postfix 异常: " + e); }
        }
    }
}
