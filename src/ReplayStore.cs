/*
 * Keeps every level's recordings in one static in-memory database and persists it as a
 * tab-separated text file under Unity's persistent data folder. Init picks the paths and calls
 * Load, which parses with ParseLines and falls back to the .bak copy when the file is empty or
 * yields no levels. If reading throws, Load copies the damaged file aside. The editing calls
 * change a LevelReplaySet, run Recompact where order or names may change, and save. Save writes a
 * temp file, swaps it in, then re-parses the text to check the entry count. The _namesDirty flag
 * carries name clean-ups found during parsing into an immediate re-save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
namespace TabsLevelReplay
{
    internal static class ReplayStore
    {
        /// <summary>
        /// Null until Init. GetSet creates an empty database on demand, so lookups never
        /// dereference null.
        /// </summary>
        private static ReplayDatabase _database;
        private static string _filePath;
        private static string _dirPath;
        private static bool _namesDirty; // 老存档里的名字与「关卡名+序号」不一致, 需要整理

        internal static string DirectoryPath { get { return _dirPath; } }

        /// <summary>
        /// Per-level cap, enforced only inside AddEntry. The setter clamps to 1..40, so 0 becomes 1
        /// and 99 becomes 40. Lowering it does not trim an existing set until the next AddEntry on
        /// that level.
        /// </summary>
        private static int _maxSlots = 10;
        internal static int MaxSlots { get { return _maxSlots; } set { if (value < 1) value = 1; if (value > 40) value = 40; _maxSlots = value; } }

        /// <summary>
        /// 初始化存储: 决定数据文件位置。
        /// 优先使用 Unity 的 persistentDataPath, 取不到时回退到临时目录。
        /// </summary>
        internal static void Init()
        {
            try
            {
                string baseDir = Application.persistentDataPath;
                // An empty path falls back to the system temp folder, and the same named subfolder
                // is used inside it.
                if (string.IsNullOrEmpty(baseDir))
                {
                    baseDir = System.IO.Path.GetTempPath();
                }
                _dirPath = System.IO.Path.Combine(baseDir, "TABS_LevelReplays");
                _filePath = System.IO.Path.Combine(_dirPath, "replays.txt");
                if (!System.IO.Directory.Exists(_dirPath))
                {
                    System.IO.Directory.CreateDirectory(_dirPath);
                }
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogError("无法创建存档目录: " + ex.Message);
                // 兜底: 放到临时目录, 保证功能可用 (只是路径不稳定)
                _dirPath = System.IO.Path.GetTempPath();
                // In this fallback the file sits directly in the temp folder, without a subfolder.
                _filePath = System.IO.Path.Combine(_dirPath, "tabs_replays.txt");
            }
            // Starts from an empty database, so a missing or unreadable file still leaves a
            // usable, empty store.
            _database = new ReplayDatabase();
            Load();
        }

        // -------------------------------- 存档文件 I/O (自定义文本格式) --------------------------------

        /// <summary>
        /// 从数据文件读取录像数据。文件损坏时尽量保住能读到的部分: 读不出来的行会被计数并跳过,
        /// 可读部分照常使用。
        /// </summary>
        private static void Load()
        {
            try
            {
                // A missing file is treated as a first run, and no backup recovery is attempted.
                if (!System.IO.File.Exists(_filePath))
                {
                    return;
                }
                string[] lines = System.IO.File.ReadAllLines(_filePath, System.Text.Encoding.UTF8);
                // A zero-line file goes straight to the backup without running ParseLines.
                if (lines == null || lines.Length == 0)
                {
                    RecoverFromBackup();
                    return;
                }
                int bad;
                // bad counts lines that match no record shape; they are skipped rather than
                // failing the load.
                ReplayDatabase parsed = ParseLines(lines, out bad);
                if (parsed == null)
                {
                    return;
                }
                _database = parsed;
                ReplayPlugin.LogInfo("已载入回放数据: 关卡数=" + _database.levels.Count + " 记录数=" + CountEntries()
                    + (bad > 0 ? " (忽略无法识别的行 " + bad + " 条)" : ""));
                // 老存档里的名字自动与关卡适配, 这里马上落盘
                if (_namesDirty)
                {
                    _namesDirty = false;
                    // A failed clean-up save is only logged. The corrected names stay in memory
                    // and are written by the next successful Save.
                    try
                    {
                        Save();
                        ReplayPlugin.LogInfo("已整理老存档里的关卡显示名与序号");
                    }
                    catch (Exception saveEx)
                    {
                        ReplayPlugin.LogWarning("整理后保存失败: " + saveEx.Message);
                    }
                }
                // 主存档是空的也不是坏消息: 一定是某次写入出了问题, 备份文件里极有可能还有数据
                if (_database.levels.Count == 0)
                {
                    RecoverFromBackup();
                }
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogError("读取回放数据失败: " + ex.Message);
                // 把损坏的原文件备份一份, 避免之后保存时直接覆盖掉 (用户仍可手动找回)
                try
                {
                    // The copy gets a timestamp suffix, so earlier corrupt copies are kept, and
                    // Save, which only touches .tmp, .bak and the main file, never overwrites it.
                    string backup = _filePath + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    if (System.IO.File.Exists(_filePath))
                    {
                        System.IO.File.Copy(_filePath, backup, true);
                    }
                    ReplayPlugin.LogWarning("损坏的回放文件已备份到: " + backup);
                }
                catch
                {
                    // 备份失败也不影响新数据的保存
                }
                // Continues with an empty database. The next Save will write over the main file,
                // which is why the copy above is taken first.
                _database = new ReplayDatabase();
            }
        }

        /// <summary>
        /// 主存档读到了 0 条记录时, 用上一份完整的备份 (replays.txt.bak) 抢救一次。
        /// 这是为「你录的两条录像消失了」准备的安全网: 就算哪一天主存档被清空,
        /// 至少还能从备份里把东西恢复出来, 而不是让辛辛苦苦录的录像彻底丢失。
        /// 备份本身读不出数据时什么都不做, 照常保留空数据。
        /// </summary>
        private static ReplayDatabase RecoverFromBackup()
        {
            try
            {
                // This is the previous main file that File.Replace in Save keeps on each
                // successful swap.
                string backup = _filePath + ".bak";
                if (!System.IO.File.Exists(backup))
                {
                    return null;
                }
                int bad;
                string[] lines = System.IO.File.ReadAllLines(backup, System.Text.Encoding.UTF8);
                ReplayDatabase recovered = ParseLines(lines, out bad);
                // Only a backup holding at least one level replaces the in-memory data. Otherwise
                // the method returns null and _database is left unchanged.
                if (recovered == null || recovered.levels == null || recovered.levels.Count == 0)
                {
                    return null; // 备份也是空的, 没法抢救
                }
                _database = recovered;
                ReplayPlugin.LogWarning("主存档里没有记录, 已从备份 replays.txt.bak 恢复 "
                    + recovered.levels.Count + " 个关卡的录像");
                // Writes the recovered data back as the main file so the next start loads it
                // directly.
                Save(); // 把恢复出来的数据写回主存档
                return recovered;
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogWarning("从备份恢复回放数据失败: " + ex.Message);
            }
            return null;
        }

        /// <summary>把录像重排为连续的 1..N 序号和对应的名字。auto=0 (手改名) 不受影响。</summary>
        private static void Recompact(LevelReplaySet set)
        {
            if (set == null || set.entries == null)
            {
                return;
            }
            // Name base for auto names: the set's levelName, else the first entry that has a
            // levelName, else a fixed default.
            string levelName = set.levelName;
            if (string.IsNullOrEmpty(levelName))
            {
                for (int i = 0; i < set.entries.Count; i++)
                {
                    ReplayEntryData e = set.entries[i];
                    if (e != null && !string.IsNullOrEmpty(e.levelName)) { levelName = e.levelName; break; }
                }
            }
            if (string.IsNullOrEmpty(levelName))
            {
                levelName = "关卡";
            }
            // List position becomes the sequence number. For entries with seq 2, 5 and 7, the seqs
            // become 1, 2 and 3, and the auto names become "<level> 1", "<level> 2" and "<level>
            // 3".
            for (int i = 0; i < set.entries.Count; i++)
            {
                ReplayEntryData e = set.entries[i];
                if (e == null)
                {
                    continue;
                }
                e.seq = i + 1;
                if (e.auto == 0)
                {
                    continue; // 手改名: 名字保持原样, 只让序号跟着重排
                }
                // Normalises any non-zero auto value to 1, the only other form Serialize writes.
                e.auto = 1;
                string want = levelName + " " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (e.name != want)
                {
                    e.name = want;
                    // Only an actual rename marks the store dirty, so loading an already tidy file
                    // does not trigger a re-save.
                    _namesDirty = true;
                }
            }
            // After compaction nextSeq is always one past the count; three entries give 4.
            set.nextSeq = set.entries.Count + 1;
        }

        /// <summary>把数据库序列化为文本 (每行一条记录, 制表符分隔)。</summary>
        private static string Serialize()
        {
            StringBuilder sb = new StringBuilder(4096);
            // Format version 3 starts with a header line. Each level then gets an S line (key,
            // levelName, nextSeq), and each entry an E line (seq, name, timeText, levelName, two
            // unit counts, auto) followed by its U0 and U1 unit lines.
            sb.Append("#TABS_LEVELREPLAY\t3\n");
            if (_database == null || _database.levels == null)
            {
                return sb.ToString();
            }
            for (int li = 0; li < _database.levels.Count; li++)
            {
                LevelReplaySet set = _database.levels[li];
                if (set == null)
                {
                    continue;
                }
                // nextSeq below 1 is written as 1, the same floor ParseLines applies.
                int nextSeq = set.nextSeq < 1 ? 1 : set.nextSeq;
                sb.Append("S\t").Append(Esc(set.key)).Append('\t').Append(Esc(set.levelName)).Append('\t').Append(nextSeq.ToString(CultureInfo.InvariantCulture)).Append('\n');
                if (set.entries == null)
                {
                    continue;
                }
                for (int ei = 0; ei < set.entries.Count; ei++)
                {
                    ReplayEntryData e = set.entries[ei];
                    if (e == null)
                    {
                        continue;
                    }
                    // E lines always have 8 fields, so ParseLines reads seq, name and auto back
                    // from them. A seq below 1 is written as the entry's 1-based list position.
                    sb.Append("E\t").Append((e.seq < 1 ? ei + 1 : e.seq).ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(Esc(e.name)).Append('\t')
                      .Append(Esc(e.timeText)).Append('\t')
                      .Append(Esc(e.levelName)).Append('\t')
                      .Append(e.unitCountTeam0.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(e.unitCountTeam1.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(e.auto == 0 ? "0" : "1").Append('\n');
                    AppendUnitLines(sb, e.unitsTeam0, "U0");
                    AppendUnitLines(sb, e.unitsTeam1, "U1");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// One tagged line per unit with 10 tab-separated fields, in the order ParseLines reads
        /// them back; note that assetName comes before unitName. Null units are skipped.
        /// </summary>
        private static void AppendUnitLines(StringBuilder sb, List<ReplayUnitData> list, string tag)
        {
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                ReplayUnitData u = list[i];
                if (u == null)
                {
                    continue;
                }
                sb.Append(tag).Append('\t')
                  .Append(u.modId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(u.unitId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(Fmt(u.x)).Append('\t')
                  .Append(Fmt(u.y)).Append('\t')
                  .Append(Fmt(u.z)).Append('\t')
                  .Append(Fmt(u.rot)).Append('\t')
                  .Append(u.campaignUnit ? "1" : "0").Append('\t')
                  .Append(Esc(u.assetName)).Append('\t')
                  .Append(Esc(u.unitName)).Append('\n');
            }
        }

        /// <summary>
        /// 保存数据文件。用「写临时文件 + 原子替换」, 防止写了一半时崩溃把文件弄坏;
        /// 原子替换失败则退化为直接写入。保存后再回读一次做自检并打日志, 方便排查「到底有没有发生保存」。
        /// </summary>
        internal static void Save()
        {
            try
            {
                if (_database == null)
                {
                    return;
                }
                // Recreates the folder in case it was removed after Init.
                if (_dirPath != null && !System.IO.Directory.Exists(_dirPath))
                {
                    System.IO.Directory.CreateDirectory(_dirPath);
                }
                string text = Serialize();
                string tmpPath = _filePath + ".tmp";
                // UTF-8 without a byte-order mark; Load reads it back as UTF-8.
                System.IO.File.WriteAllText(tmpPath, text, new System.Text.UTF8Encoding(false));
                bool replaced = false;
                try
                {
                    if (System.IO.File.Exists(_filePath))
                    {
                        // File.Replace swaps the temp file in and keeps the previous main file as
                        // .bak in one step. The final true ignores metadata merge errors.
                        System.IO.File.Replace(tmpPath, _filePath, _filePath + ".bak", true);
                    }
                    else
                    {
                        // On the first save there is nothing to replace or back up, so the temp
                        // file is simply renamed.
                        System.IO.File.Move(tmpPath, _filePath);
                    }
                    replaced = true;
                }
                catch (Exception replaceEx)
                {
                    ReplayPlugin.LogWarning("原子替换失败, 改用直接覆盖: " + replaceEx.Message);
                }
                if (!replaced)
                {
                    // The fallback copies over the main file, so no .bak is produced on this path.
                    // A failed delete only leaves a stray .tmp, which the next Save overwrites.
                    System.IO.File.Copy(tmpPath, _filePath, true);
                    try { System.IO.File.Delete(tmpPath); } catch { }
                }
                // 自检: 计算并打出「写了多少条录像」
                int entryCount = 0;
                if (_database != null && _database.levels != null)
                {
                    for (int i = 0; i < _database.levels.Count; i++)
                    {
                        LevelReplaySet set = _database.levels[i];
                        if (set != null && set.entries != null)
                        {
                            entryCount += set.entries.Count;
                        }
                    }
                }
                // An empty database still writes a header-only file.
                if (_database == null || _database.levels == null || _database.levels.Count == 0)
                {
                    ReplayPlugin.LogWarning("保存回放数据: 目前没有任何关卡记录 (文件已清空)");
                }
                else
                {
                    ReplayPlugin.LogInfo("保存回放数据: 关卡数=" + _database.levels.Count + " 记录数=" + entryCount + " 字节=" + text.Length);
                    // 回读自检: 确认写出的文本能解析回同样多的记录
                    int readBad;
                    // Serialize always ends with a newline, so the split leaves a trailing empty
                    // string, which ParseLines skips as a blank line.
                    ReplayDatabase verify = ParseLines(text.Split('\n'), out readBad);
                    int verifyEntries = 0;
                    if (verify != null && verify.levels != null)
                    {
                        for (int i = 0; i < verify.levels.Count; i++)
                        {
                            LevelReplaySet set = verify.levels[i];
                            if (set != null && set.entries != null)
                            {
                                verifyEntries += set.entries.Count;
                            }
                        }
                    }
                    // A mismatch is only logged; the file stays as written.
                    if (verify == null || verifyEntries != entryCount)
                    {
                        ReplayPlugin.LogError("保存回放数据自检失败: 回读到的记录数不一致 (内存=" + entryCount + " 回读=" + verifyEntries + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers such as AddEntry and DeleteEntry
                // cannot tell from the call whether the write happened.
                ReplayPlugin.LogError("保存回放数据失败: " + ex.Message);
            }
        }

        internal static void SaveIfNeeded()
        {
            // Returns without writing while no level exists, so calling it on an empty store
            // leaves the file on disk untouched.
            if (_database == null || _database.levels == null || _database.levels.Count == 0)
            {
                return;
            }
            Save();
        }

        /// <summary>
        /// Sums list counts over all non-null sets; null items inside a list are still counted.
        /// </summary>
        internal static int CountEntries()
        {
            if (_database == null || _database.levels == null)
            {
                return 0;
            }
            int n = 0;
            for (int i = 0; i < _database.levels.Count; i++)
            {
                LevelReplaySet set = _database.levels[i];
                if (set != null && set.entries != null)
                {
                    n += set.entries.Count;
                }
            }
            return n;
        }

        // -------------------------------- 存档文件内部用的字符串/数字转义 --------------------------------

        private static string Esc(string s)
        {
            // Null and empty both become an empty field. Backslash is escaped so Unesc can tell
            // literal text from an escape. Tab, newline and carriage return are escaped because
            // they separate fields and lines.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\') sb.Append("\\\\");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // With no backslash there is nothing to undo, so the string is returned as is.
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash followed by any other character yields that character, so a doubled
                // backslash gives one. A lone trailing backslash is kept.
                if (c == '\\' && i + 1 < s.Length)
                {
                    i++;
                    char n = s[i];
                    if (n == 't') sb.Append('\t');
                    else if (n == 'n') sb.Append('\n');
                    else if (n == 'r') sb.Append('\r');
                    else sb.Append(n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private static int ParseInt(string s)
        {
            int v = 0;
            // TryParse leaves 0 on failure, so a malformed number reads as 0 instead of throwing;
            // ParseFloat behaves the same way.
            int.TryParse(s, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
            return v;
        }

        private static float ParseFloat(string s)
        {
            float v = 0f;
            float.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return v;
        }

        private static string Fmt(float v)
        {
            // G9 gives enough digits for any float to round-trip exactly, and invariant culture
            // keeps "." as the decimal separator whatever the system locale.
            return v.ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>按自定义文本格式解析整个文件内容; 遇到无法识别的行计入 bad。</summary>
        private static ReplayDatabase ParseLines(string[] lines, out int bad)
        {
            bad = 0;
            // Resets the shared flag. The sanitising and Recompact passes below set it again if
            // this parse changed any stored name.
            _namesDirty = false;
            ReplayDatabase db = new ReplayDatabase();
            LevelReplaySet curSet = null;
            ReplayEntryData curEntry = null;
            // 旧存档里缺少序号的录像: 这个关卡的录像需要重编序号
            bool setMissingSeq = false;
            List<LevelReplaySet> renumberSets = new List<LevelReplaySet>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Blank lines and "#" lines, including the header, are skipped without counting as
                // bad.
                if (line == null || line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('\t');
                string tag = f[0];
                // An S line starts a new set, and the E lines after it attach to it until the next
                // S. The nextSeq field is optional (a 3-field line has none) and is clamped to at
                // least 1.
                if (tag == "S" && f.Length >= 3)
                {
                    curSet = new LevelReplaySet();
                    curSet.key = Unesc(f[1]);
                    curSet.levelName = Unesc(f[2]);
                    curSet.nextSeq = f.Length >= 4 ? ParseInt(f[3]) : 1;
                    if (curSet.nextSeq < 1) curSet.nextSeq = 1;
                    curSet.entries = new List<ReplayEntryData>();
                    db.levels.Add(curSet);
                    curEntry = null;
                    setMissingSeq = false;
                }
                else if (tag == "E" && f.Length >= 5 && curSet != null)
                {
                    curEntry = new ReplayEntryData();
                    // The field count picks the layout. With 7 or more fields, seq and name sit in
                    // f[1] and f[2], and everything else shifts by h = 2, so timeText comes from
                    // f[3]. A 5-field line reads timeText from f[1].
                    bool hasSeqName = f.Length >= 7;
                    int h = hasSeqName ? 2 : 0;
                    if (hasSeqName)
                    {
                        curEntry.seq = ParseInt(f[1]);
                        curEntry.name = Unesc(f[2]);
                    }
                    curEntry.timeText = Unesc(f[1 + h]);
                    curEntry.levelName = Unesc(f[2 + h]);
                    curEntry.unitCountTeam0 = ParseInt(f[3 + h]);
                    curEntry.unitCountTeam1 = ParseInt(f[4 + h]);
                    if (!hasSeqName || curEntry.seq <= 0)
                    {
                        // 旧存档没有序号字段: 按出现顺序补上序号
                        curEntry.seq = curSet.nextSeq++;
                        setMissingSeq = true;
                    }
                    // Only the 8-field form carries auto; any non-zero value becomes 1.
                    if (f.Length >= 8)
                    {
                        curEntry.auto = ParseInt(f[7]) == 0 ? 0 : 1;
                    }
                    else
                    {
                        // 旧存档没有 auto 字段: 名字还与序号对得上就按「自动」整理展示; 被改过的名字留着不动
                        curEntry.auto = (string.IsNullOrEmpty(curEntry.name)
                            || curEntry.name.IndexOf('<') >= 0
                            || ReplayRuntime.LooksLikeKey(curEntry.name)
                            || EndsWithNumber(curEntry.name)) ? 1 : 0;
                    }
                    // An empty name becomes "<level> <seq>", using the set's level name, else the
                    // entry's.
                    if (string.IsNullOrEmpty(curEntry.name))
                    {
                        string rn = !string.IsNullOrEmpty(curSet.levelName) ? curSet.levelName : curEntry.levelName;
                        curEntry.name = rn + " " + curEntry.seq.ToString(CultureInfo.InvariantCulture);
                    }
                    // Keeps nextSeq past the largest seq seen, so a later entry without a seq
                    // cannot be given one already in use.
                    if (curEntry.seq >= curSet.nextSeq)
                    {
                        curSet.nextSeq = curEntry.seq + 1;
                    }
                    curEntry.unitsTeam0 = new List<ReplayUnitData>();
                    curEntry.unitsTeam1 = new List<ReplayUnitData>();
                    curSet.entries.Add(curEntry);
                    // Once any entry in a set lacked a seq, the set is queued for renumbering. The
                    // flag stays on until the next S line.
                    if (setMissingSeq && curSet != null && !renumberSets.Contains(curSet)) renumberSets.Add(curSet);
                }
                else if ((tag == "U0" || tag == "U1") && f.Length >= 10 && curEntry != null)
                {
                    ReplayUnitData u = new ReplayUnitData();
                    u.modId = ParseInt(f[1]);
                    u.unitId = ParseInt(f[2]);
                    u.x = ParseFloat(f[3]);
                    u.y = ParseFloat(f[4]);
                    u.z = ParseFloat(f[5]);
                    u.rot = ParseFloat(f[6]);
                    // Only the exact text "1" marks a campaign unit.
                    u.campaignUnit = f[7] == "1";
                    u.assetName = Unesc(f[8]);
                    u.unitName = Unesc(f[9]);
                    if (tag == "U0") curEntry.unitsTeam0.Add(u); else curEntry.unitsTeam1.Add(u);
                }
                else
                {
                    bad++;
                }
            }
            // 把需要重编的关卡倒序排列后重编 1..N
            for (int ri = 0; ri < renumberSets.Count; ri++)
            {
                LevelReplaySet set = renumberSets[ri];
                if (set == null || set.entries == null) continue;
                int n = set.entries.Count;
                List<ReplayEntryData> list = new List<ReplayEntryData>(n);
                // The list is reversed before numbering: entries read as A, B, C become C=1, B=2,
                // A=3. Every name is rewritten to "<level> <n>" whatever its auto value.
                for (int i = n - 1; i >= 0; i--) list.Add(set.entries[i]);
                for (int i = 0; i < n; i++)
                {
                    ReplayEntryData e = list[i];
                    if (e == null) continue;
                    e.seq = i + 1;
                    string levelName = !string.IsNullOrEmpty(set.levelName) ? set.levelName : e.levelName;
                    e.name = levelName + " " + e.seq.ToString(CultureInfo.InvariantCulture);
                }
                set.entries = list;
                set.nextSeq = n + 1;
            }
            // 把存档里可能残留的「关卡对象名」换成干净的关卡名
            for (int si = 0; si < db.levels.Count; si++)
            {
                LevelReplaySet ss = db.levels[si];
                if (ss == null) continue;
                // The cleaned name replaces the stored one only when it differs, which marks the
                // store dirty for Load's re-save.
                string cleanLevel = ReplayRuntime.SanitizeStoredName(ss.levelName);
                if (cleanLevel != ss.levelName)
                {
                    ss.levelName = cleanLevel;
                    _namesDirty = true;
                }
                if (ss.entries != null)
                {
                    for (int ei = 0; ei < ss.entries.Count; ei++)
                    {
                        ReplayEntryData e = ss.entries[ei];
                        if (e == null) continue;
                        string cleanEntry = ReplayRuntime.SanitizeStoredName(e.levelName);
                        if (cleanEntry != e.levelName)
                        {
                            e.levelName = cleanEntry;
                            _namesDirty = true;
                        }
                    }
                }
            }
            // 序号可能是不连续的 (旧版删除后残留), 统一重排为 1..N
            for (int i = 0; i < db.levels.Count; i++)
            {
                // Runs after renumbering and sanitising, so auto names are built from the cleaned
                // level names.
                Recompact(db.levels[i]);
            }
            return db;
        }

        /// <summary>名字结尾是 "空格/-/# + 数字" 的 (例如 「关卡 3」「夜袭-2」) 视为自动生成的名字。</summary>
        private static bool EndsWithNumber(string s)
        {
            // Scans the trailing digits. The character before them must be a space, "-" or "#", or
            // the whole string must be digits. "Map 3" and "42" pass; "Map3" and "Map" fail.
            if (string.IsNullOrEmpty(s)) return false;
            int p = s.Length - 1;
            bool digits = false;
            while (p >= 0 && char.IsDigit(s[p]))
            {
                p--;
                digits = true;
            }
            if (!digits) return false;
            return p < 0 || s[p] == ' ' || s[p] == '-' || s[p] == '#';
        }

        /// <summary>按关卡标识找到录像集合; create 为 true 时找不到就新建一个。</summary>
        internal static LevelReplaySet GetSet(string key, bool create)
        {
            if (_database == null)
            {
                _database = new ReplayDatabase();
            }
            if (_database.levels == null)
            {
                _database.levels = new List<LevelReplaySet>();
            }
            for (int i = 0; i < _database.levels.Count; i++)
            {
                LevelReplaySet set = _database.levels[i];
                // Keys are compared with ordinal string equality, so names that differ only in
                // case form separate sets. The first match is returned.
                if (set != null && set.key == key)
                {
                    return set;
                }
            }
            if (!create)
            {
                return null;
            }
            // A new set starts with the LevelReplaySet defaults (empty name, nextSeq 1) and is not
            // saved here; AddEntry saves after filling it.
            LevelReplaySet created = new LevelReplaySet();
            created.key = key;
            _database.levels.Add(created);
            return created;
        }

        /// <summary>
        /// 关卡显示名变化后, 把该关卡下录像的关卡名与自动名字同步并重排序号; 有改动时立刻落盘。
        /// </summary>
        internal static void NormalizeSetName(string key, string levelName)
        {
            try
            {
                LevelReplaySet set = GetSet(key, false);
                // An unknown key or an empty name changes nothing, and no set is created.
                if (set == null || string.IsNullOrEmpty(levelName))
                {
                    return;
                }
                bool changed = set.levelName != levelName;
                set.levelName = levelName;
                int count = set.entries == null ? 0 : set.entries.Count;
                for (int i = 0; i < count; i++)
                {
                    ReplayEntryData e = set.entries[i];
                    if (e == null)
                    {
                        continue;
                    }
                    if (e.levelName != levelName)
                    {
                        e.levelName = levelName;
                        changed = true;
                    }
                    // 名字尾部的序号正好是自身位置 -> 只是「某名字 + 序号」, 恢复为自动
                    if (e.auto == 0 && IsPositionalName(e.name, i + 1))
                    {
                        e.auto = 1;
                        changed = true;
                    }
                }
                // Applies the new level name to every auto entry and renumbers the set 1..N.
                Recompact(set);
                if (changed)
                {
                    Save();
                }
            }
            catch (Exception ex)
            {
                ReplayPlugin.LogWarning("整理关卡显示名失败: " + ex.Message);
            }
        }

        private static bool IsPositionalName(string name, int pos)
        {
            // An empty name counts as positional, so NormalizeSetName puts it back on auto naming.
            if (string.IsNullOrEmpty(name))
            {
                return true;
            }
            int end = name.Length - 1;
            while (end >= 0 && char.IsDigit(name[end]))
                end--;
            if (end == name.Length - 1)
            {
                return false; // 名字不带数字, 谈不上是自动名字
            }
            if (end < 0 || name[end] != ' ')
            {
                return false; // 数字前不是空格 ("倒数第2次" 这种是用户自己起的名字)
            }
            string suffix = name.Substring(end + 1).Trim();
            // "Night raid 2" is positional at position 2 but not at position 3. "Raid-2" fails,
            // because only a space may come before the digits here, unlike EndsWithNumber.
            return suffix == pos.ToString(CultureInfo.InvariantCulture);
        }

        internal static List<ReplayEntryData> GetEntries(string key)
        {
            LevelReplaySet set = GetSet(key, false);
            if (set == null || set.entries == null)
            {
                return new List<ReplayEntryData>();
            }
            // Sorts the stored list in place by seq and returns that same list, so changes a
            // caller makes to it change the stored data.
            SortSet(set);
            return set.entries;
        }

        internal static int AddEntry(string key, string levelName, ReplayEntryData entry)
        {
            LevelReplaySet set = GetSet(key, true);
            // The latest level name always overwrites the set's name.
            set.levelName = levelName;
            if (set.entries == null) set.entries = new List<ReplayEntryData>();
            // New entries always start auto-named; Recompact below assigns their seq and name.
            entry.auto = 1;
            set.entries.Add(entry);
            // Trims from the front of the list until within MaxSlots. With a cap of 10 and 10
            // entries, adding one drops entries[0], and the rest become seq 1..10.
            while (set.entries.Count > _maxSlots)
            {
                set.entries.RemoveAt(0);
            }
            Recompact(set);
            Save();
            // After compaction this count equals the new entry's seq.
            return set.entries.Count;
        }

        internal static bool RenameEntry(string key, int index, string newName)
        {
            LevelReplaySet set = GetSet(key, false);
            if (set == null || set.entries == null)
            {
                return false;
            }
            // index is a list position, not a seq.
            if (index < 0 || index >= set.entries.Count)
            {
                return false;
            }
            ReplayEntryData e = set.entries[index];
            if (e == null)
            {
                return false;
            }
            string n = newName == null ? "" : newName.Trim();
            if (n.Length == 0)
            {
                // 清空名字: 恢复自动命名
                e.auto = 1;
                // Recompact regenerates this entry's "<level> <seq>" name straight away.
                Recompact(set);
            }
            else
            {
                if (n.Length > 60)
                    n = n.Substring(0, 60); // 量够写一段典故, 又不至于让界面上的按钮字小到看不清
                e.name = n;
                // A manual name is pinned: Recompact still renumbers the entry but keeps its text.
                e.auto = 0;
            }
            Save();
            return true;
        }

        internal static void SortSet(LevelReplaySet set)
        {
            if (set == null || set.entries == null || set.entries.Count < 2)
            {
                return;
            }
            try
            {
                set.entries.Sort(delegate (ReplayEntryData a, ReplayEntryData b)
                {
                    // Null items sort as 9999, after any real entry with a lower seq. List.Sort is
                    // not stable, so entries with equal seq may swap places.
                    int sa = a == null ? 9999 : a.seq;
                    int sb = b == null ? 9999 : b.seq;
                    return sa.CompareTo(sb);
                });
            }
            catch { /* ignore broken list */ }
        }

        internal static bool DeleteEntry(string key, int index)
        {
            LevelReplaySet set = GetSet(key, false);
            if (set == null || set.entries == null)
            {
                return false;
            }
            if (index < 0 || index >= set.entries.Count)
            {
                return false;
            }
            // Removal by list position. Recompact then closes the gap, so deleting index 1 from
            // seqs 1..3 leaves seqs 1 and 2.
            set.entries.RemoveAt(index);
            Recompact(set);
            Save();
            return true;
        }

        internal static ReplayEntryData FindEntry(string key, int seq)
        {
            LevelReplaySet set = GetSet(key, false);
            if (set == null || set.entries == null)
            {
                return null;
            }
            // Looks up by seq, not position. Seqs are unique after Recompact; if duplicates exist,
            // the first match wins.
            for (int i = 0; i < set.entries.Count; i++)
            {
                ReplayEntryData e = set.entries[i];
                if (e != null && e.seq == seq)
                    return e;
            }
            return null;
        }

        internal static bool ReplaceEntry(string key, int seq, ReplayEntryData source)
        {
            if (source == null)
            {
                return false;
            }
            LevelReplaySet set = GetSet(key, false);
            if (set == null || set.entries == null)
            {
                return false;
            }
            ReplayEntryData target = null;
            for (int i = 0; i < set.entries.Count; i++)
            {
                ReplayEntryData e = set.entries[i];
                if (e != null && e.seq == seq)
                {
                    target = e;
                    break;
                }
            }
            if (target == null)
            {
                return false;
            }
            // Overwrites the recording's content in place, keeping its seq, name and auto flag.
            // The time text changes only when the source has one.
            if (!string.IsNullOrEmpty(source.timeText))
            {
                target.timeText = source.timeText;
            }
            // List fields are assigned by reference, so the target and the source share the same
            // unit lists afterwards.
            target.unitsTeam0 = source.unitsTeam0;
            target.unitsTeam1 = source.unitsTeam1;
            target.unitCountTeam0 = source.unitCountTeam0;
            target.unitCountTeam1 = source.unitCountTeam1;
            if (!string.IsNullOrEmpty(source.levelName))
            {
                // A non-empty source level name updates only the set's name; entry names are not
                // recompacted here.
                set.levelName = source.levelName;
            }
            Save();
            return true;
        }
    }
}
