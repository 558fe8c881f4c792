using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TabsLevelReplay
{
    [BepInPlugin("com.braberen.tabs.levelreplay", "TABS Level Replay", "1.0.34")]
    public class ReplayPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The ask kind selects the path in ApplyAnswer, and AskNone is what FinishAsk resets it
        /// to.
        /// </summary>
        private const int AskNone = 0;
        private const int AskSaveNew = 1;
        private const int AskOverwrite = 2;
        private const int AskEditResult = 3;
        private const int AskChoiceNo = 0;
        private const int AskChoiceYes = 1;
        private const int AskChoiceThird = 2;
        /// <summary>
        /// Durations in seconds.
        /// </summary>
        private const float AskSlideInTime = 0.24f;
        private const float AskSlideOutTime = 0.16f;
        private const float AskTimeoutSeconds = 8f;
        private const float PanelFadeInTime = 0.16f;
        private const float PanelFadeOutTime = 0.12f;
        private const float ToastFadeInTime = 0.2f;
        private const float ToastFadeOutTime = 0.45f;
        private const float HudFadeInTime = 0.35f;
        private const float HudFadeOutTime = 0.45f;

        internal static ReplayPlugin Instance;
        internal static ManualLogSource Log;
        private static bool _logReady = false;

        private ConfigEntry<bool> _cfgEnabled;
        private ConfigEntry<bool> _cfgAutoStart;
        private ConfigEntry<int> _cfgSlots;
        private ConfigEntry<bool> _cfgSelfTest;
        private bool _selfTestDone;
        private int _selfTestStage;
        private float _selfTestAt;
        private float _selfTestVerifyAt;

        private bool _panelOpen;
        private bool _esDisabled;
        private bool _esPreviousState;
        private object _esRef;

        private TABSCampaignLevelAsset _panelLevel;
        private GameObject _panelCell;
        private int _panelIndex = -1;
        private string _panelKey = "";
        private List<ReplayEntryData> _panelEntries = new List<ReplayEntryData>();
        private float _panelX, _panelY;
        private Rect _panelRect = new Rect(0, 0, 0, 0);
        private int _confirmDelete = -1;
        private bool _renameFocus;
        private int _renameIndex = -1;
        private string _renameText = "";

        private bool _askOpen;
        private int _askKind;
        private string _askKey = "";
        private int _askSeq;
        private ReplayEntryData _askEntry;
        private string _askTitle = "";
        private string _askText = "";
        private string _askYesLabel = "是";
        private string _askNoLabel = "否";
        private string _askThirdLabel = "";
        private bool _askHasThird;
        private float _askOpenAt;
        private float _askDeadline;
        private float _askSlide;
        private bool _askClosing;
        private bool _askAnswered;
        private float _askCloseAt;
        private float _lockRefreshAt;
        private FieldInfo _allowInputField;
        private bool _allowInputFieldChecked;
        /// <summary>
        /// These are parallel lists: the state at index i of each Prev list belongs to the object
        /// at index i, so both are always added to and cleared together.
        /// </summary>
        private readonly List<MouseLook> _lockedLooks = new List<MouseLook>();
        private readonly List<bool> _lockedLookPrev = new List<bool>();
        private readonly List<Behaviour> _disabledEscapes = new List<Behaviour>();
        private readonly List<bool> _disabledEscapePrev = new List<bool>();

        private string _toastText = "";
        private float _toastUntil;
        private float _toastShownAt;

        private float _panelAlpha;
        private float _panelOpenAt;
        private int _langSnapshots;
        private bool _panelClosing;

        private float _autoStartAt;
        private float _autoStartDeadline;

        private float _guiAlpha = 1f;
        private Color _guiColorSaved = Color.white;

        private Texture2D _texWhite;
        private Font _uiFont;
        private GUIStyle _styleTitle;
        private GUIStyle _styleRow;
        private GUIStyle _styleRowDim;
        private GUIStyle _styleHint;
        private GUIStyle _styleInput;
        private GUIStyle _styleButton;
        private GUIStyle _styleInvisible;
        private GUIStyle _styleToast;
        private GUIStyle _styleRowWrap;
        private GUIStyle _styleHudTitle;
        private GUIStyle _styleHudSub;
        private bool _stylesReady;

        private float _hudAlpha;

        private bool _cursorSaved;
        private bool _cursorPrevVisible = true;
        private CursorLockMode _cursorPrevLock;
        private Behaviour _cursorCtl;
        private MethodInfo _cursorCtlApply;
        private bool _cursorCtlLookupDone;
        private bool _cursorCtlSaved;
        private int _cursorCtlPrevLock;
        private bool _cursorCtlPrevVisible;
        private FieldInfo _cursorCtlLockField;
        private FieldInfo _cursorCtlVisibleField;

        private static readonly Color ColPanel = new Color(0.07f, 0.08f, 0.10f, 0.97f);
        private static readonly Color ColBorder = new Color(0.32f, 0.38f, 0.46f, 1f);
        private static readonly Color ColRow = new Color(0.15f, 0.17f, 0.21f, 1f);
        private static readonly Color ColRowHover = new Color(0.24f, 0.31f, 0.40f, 1f);
        private static readonly Color ColRowEmpty = new Color(0.11f, 0.12f, 0.14f, 1f);
        private static readonly Color ColRowConfirm = new Color(0.45f, 0.16f, 0.16f, 1f);
        private static readonly Color ColDelete = new Color(0.34f, 0.13f, 0.13f, 1f);
        private static readonly Color ColDeleteHover = new Color(0.55f, 0.18f, 0.18f, 1f);
        private static readonly Color ColDeleteConfirm = new Color(0.72f, 0.22f, 0.22f, 1f);
        private static readonly Color ColTitle = new Color(0.93f, 0.95f, 0.98f, 1f);
        private static readonly Color ColText = new Color(0.88f, 0.90f, 0.94f, 1f);
        private static readonly Color ColDim = new Color(0.55f, 0.60f, 0.67f, 1f);

        /// <summary>
        /// Index stays -1 when the cell type does not carry one. Source names the detector for the
        /// log.
        /// </summary>
        private sealed class ResolvedCell
        {
            public GameObject GO;
            public TABSCampaignLevelAsset Level;
            public string CardName;
            public int Index = -1;
            public string Source = "";
        }

        /// <summary>
        /// Config is bound and MaxSlots set before the store is initialised, and the patches are
        /// installed last. Any exception skips the remaining steps and is only logged.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger; // 从创建那一刻起日志就可用，不再依赖「第一帧 Update」
            _logReady = true;

            try
            {
                _cfgEnabled = Config.Bind("General", "Enabled", true, "总开关：关闭后不记录也不显示回放面板。");
                _cfgAutoStart = Config.Bind("General", "AutoStartReplay", false,
                    "载入回放阵型后是否自动开始战斗。默认关闭：阵型摆好后停在布阵界面，自己点开始（更稳）。");
                _cfgSlots = Config.Bind("General", "MaxSlotsPerLevel", 10,
                    "每个关卡保留的回放数量上限 (默认 10，超出时覆盖最旧的一条)。");
                _cfgSelfTest = Config.Bind("Debug", "SelfTestOpenGrid", false,
                    "调试用：启动后在主菜单自动打开一次战役关卡网格并写日志，用来验证返回关卡界面的代码路径。正常游玩请保持 false。");

                ReplayStore.MaxSlots = _cfgSlots.Value;
                ReplayStore.Init();

                LogInfo("TABS Level Replay v1.0.34 已启动");
                LogInfo("语言判定: " + Lang.LastDiagnostic());
                LogInfo("回放数据目录: " + ReplayStore.DirectoryPath);

                ApplyAllPatches();
            }
            catch (Exception e)
            {
                LogError("初始化失败: " + e);
            }
        }

        private void ApplyAllPatches()
        {
            var harmony = new Harmony("com.braberen.tabs.levelreplay");
            // 各补丁单独安装：即便某个钩子在游戏更新后签名改变导致失败，
            // 其余功能仍然可用（日志会明确指出哪个补丁没装上）。
            ApplyPatch(harmony, typeof(Patch_CampaignOnEnterBattleState), "CampaignGameMode.OnEnterBattleState");
            ApplyPatch(harmony, typeof(Patch_CampaignOnEnterPlacementState), "CampaignGameMode.OnEnterPlacementState");
            ApplyPatch(harmony, typeof(Patch_CampaignOnWinnerDecided), "CampaignGameMode.OnWinnerDecided");
            ApplyPatch(harmony, typeof(Patch_RestartMatch), "BaseGameMode.RestartMatch");
            ApplyPatch(harmony, typeof(Patch_PlaceLayout), "UnitPlacementBrush.PlaceLayout");
            ApplyPatch(harmony, typeof(Patch_LoadNextCampaignLevel), "CampaignPlayerDataHolder.LoadNextCampaignLevel");
            ApplyPatch(harmony, typeof(Patch_CompletedCurrentLevel), "CampaignPlayerDataHolder.CompletedCurrentLevel");
            ApplyPatch(harmony, typeof(Patch_PlacementClearTeam), "PlacementUI.ClearTeam");
            ApplyPatch(harmony, typeof(Patch_LoadMap), "TABSSceneManager.LoadMap");
            ApplyPatch(harmony, typeof(Patch_ReloadMap), "TABSSceneManager.ReloadMap");
            ApplyPatch(harmony, typeof(Patch_BrushUpdate), "UnitPlacementBrush.Update");

            // 右键接管 CustomContentBattleButton: 通过反射查找类型后再打补丁.
            ApplyReflectionBattleButtonPatch(harmony);
        }

        /// <summary>
        /// The type is looked up by name at run time. When TypeByName misses it, each loaded
        /// assembly is asked in turn, each inside its own try.
        /// </summary>
        private void ApplyReflectionBattleButtonPatch(Harmony harmony)
        {
            try
            {
                Type type = AccessTools.TypeByName("CustomContentBattleButton");
                if (type == null)
                {
                    // TypeByName 没找到时再逐个程序集查一遍.
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            Type found = asm.GetType("CustomContentBattleButton");
                            if (found != null) { type = found; break; }
                        }
                        catch { }
                    }
                }
                if (type == null)
                {
                    LogWarning("未找到 CustomContentBattleButton 类型, 本地格右键接管未安装");
                    return;
                }
                MethodInfo method = AccessTools.Method(type, "OnPointerClick");
                if (method == null)
                {
                    LogWarning("CustomContentBattleButton 未找到 OnPointerClick 方法");
                    return;
                }
                // The prefix is found by its method name, so renaming
                // Prefix_BattleButtonRightClick makes this patch fail to install.
                HarmonyMethod prefix = new HarmonyMethod(typeof(ReplayPlugin), "Prefix_BattleButtonRightClick");
                harmony.Patch(method, prefix: prefix);
                LogInfo("补丁已安装: CustomContentBattleButton.OnPointerClick (右键接管查看存档)");
            }
            catch (Exception e)
            {
                LogError("补丁安装失败 [CustomContentBattleButton]: " + e.Message);
            }
        }

        // 前缀: 仅拦截右键(button==Right); 左键和其他按钮照常走游戏原逻辑(不影响正常的载入关卡流程).
        private static bool Prefix_BattleButtonRightClick(PointerEventData eventData)
        {
            try
            {
                if (eventData != null && eventData.button == PointerEventData.InputButton.Right)
                {
                    return false; // 吞掉, 由 Update() 通过射线接管右键面板
                }
            }
            catch
            {
                // 判断异常时一律按原逻辑放行, 绝不能影响左键弹出关卡
            }
            return true;
        }

        private void ApplyPatch(Harmony harmony, Type patchType, string label)
        {
            try
            {
                var processor = harmony.CreateClassProcessor(patchType);
                processor.Patch();
                LogInfo("补丁已安装: " + label);
            }
            catch (Exception e)
            {
                LogError("补丁安装失败 [" + label + "]: " + e.Message);
            }
        }

        /// <summary>
        /// Null-checked, so calls made before Awake assigns Log are dropped instead of throwing.
        /// </summary>
        internal static void LogInfo(string msg) { if (Log != null) Log.LogInfo(msg); }
        internal static void LogWarning(string msg) { if (Log != null) Log.LogWarning(msg); }
        internal static void LogError(string msg) { if (Log != null) Log.LogError(msg); }

        // ------------------------------------------------------------------
        //  右键接管
        // ------------------------------------------------------------------

        private void Update()
        {
            if (!_logReady) return;
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;

            try
            {
                if (_styleRow == null) EnsureResources();
                // Logs the language detection again at 6 s and 12 s after startup. The counter
                // also keeps the array index in range.
                if (_langSnapshots < 2)
                {
                    float[] snapshotAt = { 6f, 12f };
                    if (Time.unscaledTime >= snapshotAt[_langSnapshots])
                    {
                        LogInfo("语言判定(延迟 #" + (_langSnapshots + 1) + "): " + Lang.LastDiagnostic());
                        _langSnapshots++;
                    }
                }

                // 面板和询问框都没开却还禁用着 EventSystem 时的保底: 还原.
                if (!_panelOpen && !IsAskOpen && _esDisabled)
                {
                    RestoreEventSystem();
                }

                TickAutoStart();
                TickSelfTest();
                ReplayEngine.TickLoadWatchdog();
                ReplayEngine.TickReplayExit();
                ReplayEngine.TickCurtainGuard();
                TickReplayHud();

                if (_askOpen)
                {
                    TickAsk();
                    return;
                }
                else if (_panelOpen)
                {
                    // The fade-out moves by 1/0.12 per second of unscaled time, so from full
                    // opacity the panel is gone in 0.12 s. Only then does ClosePanelComplete give
                    // the EventSystem back.
                    if (_panelClosing)
                    {
                        _panelAlpha = Mathf.Clamp01(_panelAlpha - Time.unscaledDeltaTime / PanelFadeOutTime);
                        if (_panelAlpha <= 0f) ClosePanelComplete();
                        return;
                    }
                    _panelAlpha = Mathf.Clamp01((Time.unscaledTime - _panelOpenAt) / 0.16f);
                    // -----------------------------------------------------------
                    // 面板已打开
                    // -----------------------------------------------------------
                    if (_renameIndex >= 0)
                    {
                        // 改名输入框正在编辑: 右键/Esc 取消, 回车确定.
                        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelRename(); return; }
                        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { ApplyRename(); return; }
                        return; // 改名期间只响应面板内的点击(输入框/按钮)
                    }
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        ClosePanel(); return;
                    }
                    // A right click on a filled row starts a rename. RowIndexAtMouse gives -1 for
                    // empty slots and for space outside the rows, so those clicks close the panel.
                    if (Input.GetMouseButtonDown(1))
                    {
                        int hit = RowIndexAtMouse();
                        if (hit >= 0)
                        {
                            BeginRename(hit);
                        }
                        else
                        {
                            ClosePanel(); // 右键空白 = 关闭面板
                        }
                        return;
                    }
                    if (Input.GetMouseButtonDown(0))
                    {
                        // Input.mousePosition counts Y from the bottom and GUI rects from the top.
                        // On a 1080 px screen, a mouse Y of 1000 is GUI Y 80.
                        Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                        // Clicks inside the panel are left to the GUI buttons drawn in OnGUI.
                        if (!_panelRect.Contains(mp))
                        {
                            ClosePanel();
                        }
                    }
                }
                else
                {
                    // -----------------------------------------------------------
                    // 面板没开: 右键打开
                    // -----------------------------------------------------------
                    if (Input.GetMouseButtonDown(1))
                    {
                        // 加载中的格子虽然还可见，但场景已拆一半 —— 此时载入会刷出全白遮罩且回不去，必须在这里就挡住
                        if (TABSSceneManager.IsLoading)
                        {
                            return;
                        }
                        TryOpenPanel();
                    }
                }
            }
            catch (Exception e)
            {
                // Closing the panel on any exception gives the EventSystem back, so one bad frame
                // cannot leave the game UI unresponsive.
                LogError("Update 异常: " + e.Message);
                try { ClosePanelNow(); } catch { }
            }
        }

        private void LateUpdate()
        {
            if (!_logReady) return;
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;
            if (_askOpen) RefreshCursorForAsk(); // 抢在游戏自己的 LateUpdate 之后, 保证鼠标始终可见
        }

        private void TryOpenPanel()
        {
            ResolvedCell resolved = ResolveCellUnderCursor();
            if (resolved == null)
            {
                LogNoCellDiagnostic();
                return;
            }
            TABSCampaignLevelAsset level = resolved.Level;

            if (level == null)
            {
                return;
            }

            int index = resolved.Index;
            if (index < 0)
            {
                index = ReplayRuntime.FindIndexInCurrentCampaign(level);
            }

            bool campaignSelected = false;
            try { campaignSelected = CampaignPlayerDataHolder.SelectedCampaign != null; } catch { }

            string displayName = string.IsNullOrEmpty(resolved.CardName)
                ? ReplayRuntime.LevelName(level, resolved.GO)
                : resolved.CardName;

            // 没有任何可识别名称/数据的关卡格（仅页面编号）直接忽略，不打开面板
            string[] probeKeys = ReplayRuntime.LevelKeys(level);
            if (probeKeys.Length == 0)
            {
                LogInfo("右击关卡(无可识别标识): " + displayName + " 来源=" + resolved.Source + DiagLevelInfo(level));
                return;
            }

            LogInfo("右击关卡: " + displayName + " 索引=" + index + " 战役已选中=" + campaignSelected
                + " 来源=" + resolved.Source + DiagLevelInfo(level));

            _panelLevel = level;
            _panelCell = resolved.GO;
            _panelIndex = index;
            // The first key is preferred. The second is used only when the first has no entries
            // and the second does. Whichever is chosen is the key that later renames and deletes
            // write to.
            _panelKey = probeKeys[0];
            _panelEntries = ReplayStore.GetEntries(_panelKey);
            if (_panelEntries.Count == 0 && probeKeys.Length > 1)
            {
                List<ReplayEntryData> alt = ReplayStore.GetEntries(probeKeys[1]);
                if (alt.Count > 0)
                {
                    _panelKey = probeKeys[1];
                    _panelEntries = alt;
                }
            }
            _confirmDelete = -1;
            // Runs after _panelKey and _panelEntries are set, because it normalizes names under
            // that key and logs that list.
            MigrateEntryNames(level);
            // The panel opens 16 px right of and below the cursor in GUI coordinates.
            // ComputePanelRect then pulls it back onto the screen.
            _panelX = Input.mousePosition.x + 16f;
            _panelY = Screen.height - Input.mousePosition.y + 16f;
            _panelOpen = true;
            _panelClosing = false;
            _panelAlpha = 0f;
            _panelOpenAt = Time.unscaledTime;
            _panelRect = ComputePanelRect();
            // With the EventSystem off, the game's own UI ignores clicks under the panel. Every
            // close path turns it back on.
            DisableEventSystem();

            LogInfo("打开回放面板: " + displayName + " 索引=" + index + " key=" + _panelKey + " 记录数=" + _panelEntries.Count);
        }

        // ----- 从鼠标下的 UI 物体向上查找可识别的关卡格组件 -----
        private ResolvedCell ResolveCellUnderCursor()
        {
            EventSystem es = EventSystem.current;
            if (es == null) return null;

            PointerEventData ped = new PointerEventData(es);
            ped.position = Input.mousePosition;

            List<RaycastResult> results = new List<RaycastResult>();
            es.RaycastAll(ped, results);

            for (int i = 0; i < results.Count; i++)
            {
                Transform cur = results[i].gameObject.transform;
                for (int depth = 0; cur != null && depth < 12; cur = cur.parent, depth++)
                {
                    ResolvedCell got = TryResolveComponents(cur.gameObject);
                    if (got != null) return got;
                }
            }
            return null;
        }

        /// <summary>
        /// The checks run from the most specific cell type down to the reflection fallback, and the
        /// first match wins. Each sits in its own try, so a throwing getter only skips that check.
        /// Shell levels (no entity and no file) are passed over, so the walk moves on to a parent
        /// with real data.
        /// </summary>
        private ResolvedCell TryResolveComponents(GameObject go)
        {
            if (go == null) return null;
            // 拖动预览格是 CampaignCreatorBattleCell 的副本，只读展示，不接右键
            if (IsCreatorDragCell(go)) return null;

            // 1) 官方战役格
            try
            {
                CampaignSelectedCellUI cell = go.GetComponent<CampaignSelectedCellUI>();
                if (cell != null && cell.CampaignLevelReference != null)
                {
                    // Only this cell type supplies an index. The others leave -1, and TryOpenPanel
                    // looks the index up in the current campaign.
                    return new ResolvedCell { GO = go, Level = cell.CampaignLevelReference, Index = cell.CampaignIndex, Source = "CampaignSelectedCellUI" };
                }
            }
            catch { }

            // 2) BattleCreatorAssetUICell 系列
            try
            {
                BattleCreatorAssetUICellBase creatorCell = go.GetComponent<BattleCreatorAssetUICellBase>();
                if (creatorCell != null && creatorCell.LevelAsset != null && !IsShellLevel(creatorCell.LevelAsset))
                {
                    string cardName = null; try { cardName = creatorCell.ContentName; } catch { }
                    return new ResolvedCell { GO = go, Level = creatorCell.LevelAsset, Source = "BattleCreatorAssetUICell", CardName = cardName };
                }
            }
            catch { }

            // 3) 官方「创建战役」用的 CustomContentBattleButton 卡片
            try
            {
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component comp = comps[i];
                    if (comp == null) continue;
                    Type t = comp.GetType();
                    // The type is matched by short name because it is not referenced directly. The
                    // "battle" and "BattleNameText" field names must match the game's.
                    if (t.Name != "CustomContentBattleButton") continue;
                    FieldInfo battleField = t.GetField("battle", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    TABSCampaignLevelAsset lvl = battleField != null ? battleField.GetValue(comp) as TABSCampaignLevelAsset : null;
                    if (lvl == null || IsShellLevel(lvl)) continue;
                    string cardName = null;
                    try
                    {
                        FieldInfo nameField = t.GetField("BattleNameText", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (nameField != null)
                        {
                            TMP_Text txt = nameField.GetValue(comp) as TMP_Text;
                            if (txt != null) cardName = txt.text;
                        }
                    }
                    catch { }
                    return new ResolvedCell { GO = go, Level = lvl, Source = "CustomContentBattleButton", CardName = cardName };
                }
            }
            catch { }

            // 4) CampaignCreatorLevelCellUI（大列表里的非按钮卡片）
            try
            {
                CampaignCreatorLevelCellUI lvlCell = go.GetComponent<CampaignCreatorLevelCellUI>();
                if (lvlCell != null && lvlCell.CampaignLevel != null && !IsShellLevel(lvlCell.CampaignLevel))
                {
                    string cardName = null;
                    try { cardName = lvlCell.LevelName; } catch { }
                    return new ResolvedCell { GO = go, Level = lvlCell.CampaignLevel, Source = "CampaignCreatorLevelCellUI", CardName = cardName };
                }
            }
            catch { }

            // 5) 版本/来源更多格（类名不确定）做激进的反射兜底
            try
            {
                // Takes the first non-null property, then the first non-null field, whose declared
                // type is exactly TABSCampaignLevelAsset. Members typed as a subclass do not
                // match.
                Component[] all = go.GetComponents<Component>();
                for (int i = 0; i < all.Length; i++)
                {
                    Component comp = all[i];
                    if (comp == null) continue;
                    TABSCampaignLevelAsset lvl = ReflectLevelAsset(comp);
                    if (lvl != null && !IsShellLevel(lvl))
                    {
                        return new ResolvedCell { GO = go, Level = lvl, Source = comp.GetType().Name + "(reflect)" };
                    }
                }
            }
            catch { }

            return null;
        }

        private static TABSCampaignLevelAsset ReflectLevelAsset(Component comp)
        {
            try
            {
                Type assetType = typeof(TABSCampaignLevelAsset);
                Type t = comp.GetType();
                PropertyInfo[] props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < props.Length; i++)
                {
                    if (props[i].PropertyType != assetType) continue;
                    TABSCampaignLevelAsset v = props[i].GetValue(comp, null) as TABSCampaignLevelAsset;
                    if (v != null) return v;
                }
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType != assetType) continue;
                    TABSCampaignLevelAsset v = fields[i].GetValue(comp) as TABSCampaignLevelAsset;
                    if (v != null) return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Null counts as a shell. A level whose getters throw counts as real, so it can still be
        /// opened.
        /// </summary>
        private static bool IsShellLevel(TABSCampaignLevelAsset level)
        {
            if (level == null) return true;
            try
            {
                DatabaseEntity entity = level.Entity;
                string file = level.FilePath;
                return entity == null && string.IsNullOrEmpty(file);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compared by full name, so only that namespaced type counts.
        /// </summary>
        private static bool IsCreatorDragCell(GameObject go)
        {
            if (go == null) return false;
            try
            {
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) continue;
                    string full = comps[i].GetType().FullName;
                    if (full == "TFBGames.CampaignCreatorBattleCell") return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Logs the components of at most three transforms in total across all hits, which is
        /// enough to see what sat under the cursor.
        /// </summary>
        private void LogNoCellDiagnostic()
        {
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null) return;
                PointerEventData ped = new PointerEventData(es);
                ped.position = Input.mousePosition;
                List<RaycastResult> results = new List<RaycastResult>();
                es.RaycastAll(ped, results);
                StringBuilder sb = new StringBuilder();
                int shown = 0;
                for (int i = 0; i < results.Count && shown < 3; i++)
                {
                    Transform cur = results[i].gameObject.transform;
                    for (int depth = 0; cur != null && depth < 12 && shown < 3; cur = cur.parent, depth++, shown++)
                    {
                        Component[] comps = cur.GetComponents<Component>();
                        for (int k = 0; k < comps.Length; k++)
                        {
                            if (comps[k] == null) continue;
                            sb.Append(comps[k].GetType().Name).Append(",");
                        }
                        sb.Append(" | ");
                    }
                }
                LogInfo("右击未识别到关卡格. 路径组件: " + sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Each value is read in its own try, so one throwing getter leaves the others in the log.
        /// </summary>
        private static string DiagLevelInfo(TABSCampaignLevelAsset level)
        {
            if (level == null) return "";
            string entityName = null; string file = null; int modId = 0;
            bool cust = false; bool modio = false; bool local = false;
            try { DatabaseEntity e = level.Entity; if (e != null) entityName = e.Name; } catch { }
            try { file = level.FilePath; } catch { }
            try { modId = level.ModID; } catch { }
            try { cust = level.IsCustomCampaignLevel; } catch { }
            try { modio = level.IsModIOLevel; } catch { }
            try { local = level.LocalClientOwnedCustomContent; } catch { }
            return " Entity=" + entityName + " File=" + file + " ModID=" + modId
                + " custom=" + cust + " modio=" + modio + " local=" + local;
        }

        // ----- 禁用/恢复 EventSystem (防止 Esc 呼出游戏菜单) -----
        private void DisableEventSystem()
        {
            if (_esDisabled) return;
            try
            {
                EventSystem es = EventSystem.current;
                if (es != null)
                {
                    _esRef = es;
                    _esPreviousState = es.enabled;
                    es.enabled = false;
                    _esDisabled = true;
                }
            }
            catch (Exception e)
            {
                LogError("禁用 EventSystem 失败: " + e.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before the EventSystem is touched, so a throwing restore is not
        /// retried every frame by the fallback in Update. The saved reference is used rather than
        /// EventSystem.current, so the instance that was disabled is the one re-enabled.
        /// </summary>
        private void RestoreEventSystem()
        {
            if (!_esDisabled) return;
            _esDisabled = false;
            try
            {
                EventSystem es = _esRef as EventSystem;
                if (es != null) es.enabled = _esPreviousState;
            }
            catch (Exception e)
            {
                LogError("恢复 EventSystem 失败: " + e.Message);
            }
            _esRef = null;
        }

        /// <summary>
        /// Only starts the fade. Teardown and the EventSystem restore happen in ClosePanelComplete
        /// once Update has faded the alpha to 0. A rename in progress is dropped at once.
        /// </summary>
        private void ClosePanel()
        {
            if (!_panelOpen) return;
            if (_panelClosing) return;
            _panelAlpha = Mathf.Clamp01(_panelAlpha);
            _panelClosing = true;
            _confirmDelete = -1;
            CancelRename();
        }

        private void ClosePanelComplete()
        {
            _panelOpen = false;
            _panelClosing = false;
            _panelAlpha = 0f;
            _confirmDelete = -1;
            CancelRename();
            _panelEntries = new List<ReplayEntryData>();
            RestoreEventSystem();
        }

        /// <summary>
        /// Skips the fade and tears the panel down in the same call.
        /// </summary>
        private void ClosePanelNow()
        {
            _panelClosing = false;
            ClosePanelComplete();
        }

        /// <summary>
        /// Unlike ClosePanelComplete, this keeps the level, cell and entry list, because a load
        /// started from the panel still reads them after the panel is shut.
        /// </summary>
        private void ClosePanelKeepCell()
        {
            _panelOpen = false;
            _panelClosing = false;
            _panelAlpha = 0f;
            _confirmDelete = -1;
            CancelRename();
            RestoreEventSystem();
        }

        // ------------------------------------------------------------------
        //  载入战役时自动开始
        // ------------------------------------------------------------------

        internal void ScheduleAutoStart()
        {
            bool growing = false;
            try { growing = ReplayEngine._loopCount > 0; } catch { } // 循环接力中每一遍都要自己开打
            if (growing) return;
            if (_cfgAutoStart == null || !_cfgAutoStart.Value) return;
            _autoStartAt = Time.time + 1.0f;
            _autoStartDeadline = Time.time + 40f;
        }

        // 调试用: 启动后在主菜单自动走一遍「打开战役关卡网格」的代码路径并把结果写进日志.
        private void TickSelfTest()
        {
            if (_cfgSelfTest == null || !_cfgSelfTest.Value) return;

            float now = Time.unscaledTime;

            // 延迟验证: 统计关卡格子数并记录输入探针.
            if (_selfTestVerifyAt > 0f && now >= _selfTestVerifyAt)
            {
                _selfTestVerifyAt = 0f;
                LogInfo("自检[4]: 关卡格子数=" + ReplayEngine.CountActiveLevelCells());
                LogInfo("自检[4]: " + ReplayEngine.SelfTestInputProbe());
                ReplayEngine.RepairClickChannel(); // 和正式返回流程一致: 时间流恢复后自动修复点击通道
                LogInfo("自检[4b]: " + ReplayEngine.SelfTestInputProbe());
                if (_selfTestStage == 2)
                {
                    _selfTestStage = 3;
                    _selfTestAt = now + 1.5f;
                    _selfTestDone = false;
                }
            }

            if (_selfTestDone)
            {
                return;
            }

            // 0 means not yet scheduled, so the first attempt waits 5 s.
            if (_selfTestAt <= 0f)
            {
                _selfTestAt = now + 5f;
            }
            if (now < _selfTestAt)
            {
                return;
            }

            bool mainMenu = false;
            bool loading = false;
            try { mainMenu = TABSSceneManager.IsInMainMenuScene(); } catch { }
            try { loading = TABSSceneManager.IsLoading; } catch { }
            // Outside the main menu or while loading, it tries again every 2 s.
            if (!mainMenu || loading)
            {
                _selfTestAt = now + 2f;
                return;
            }

            switch (_selfTestStage)
            {
                case 0:
                {
                    Component grid = ReplayEngine.TestFindLevelSelection();
                    TABSCampaignAsset c0 = ReplayEngine.PickAnyCampaignForTest();
                    LogInfo("自检[1]: 关卡网格组件=" + (grid == null ? "无" : "有(激活=" + grid.gameObject.activeInHierarchy + ")")
                        + " 战役=" + (c0 == null ? "无" : c0.name) + " 战役格子=" + ReplayEngine.CountActiveLevelCells());
                    if (grid == null)
                    {
                        _selfTestDone = true;
                        return;
                    }
                    if (c0 == null)
                    {
                        // 还没有可用的战役 -> 先打开战役列表页.
                        ReplayEngine.TestOpenCampaignList();
                        LogInfo("自检[1]: 已打开战役列表页, 2 秒后再挑战役打开关卡网格");
                        _selfTestStage = 1;
                        _selfTestAt = now + 2f;
                        return;
                    }
                    _selfTestStage = 2;
                    _selfTestAt = now;
                    break;
                }
                case 1:
                {
                    TABSCampaignAsset c = ReplayEngine.PickAnyCampaignForTest();
                    LogInfo("自检[2]: 战役=" + (c == null ? "无" : c.name));
                    if (c == null)
                    {
                        _selfTestDone = true;
                        return;
                    }
                    _selfTestStage = 2;
                    _selfTestAt = now;
                    break;
                }
                case 2:
                {
                    TABSCampaignAsset c = ReplayEngine.PickAnyCampaignForTest();
                    if (c == null)
                    {
                        _selfTestDone = true;
                        return;
                    }
                    // 走和正式流程一样的返回关卡页路径.
                    bool ret = ReplayEngine.SelfTestOpenLevelPage(c);
                    LogInfo("自检[3]: 走正式返回流程(状态机切页+灌战役)=" + ret + " 战役=" + c.name
                        + ", 1.8 秒后统计关卡格子并打射线");
                    _selfTestDone = true;  // 不能立刻读状态, 延迟验证
                    _selfTestVerifyAt = now + 1.8f;
                    break;
                }
                case 3:
                {
                    TABSCampaignAsset c = ReplayEngine.PickAnyCampaignForTest();
                    if (c == null)
                    {
                        _selfTestDone = true;
                        return;
                    }
                    bool ok = ReplayEngine.TestOpenGridWithoutCell(c);
                    LogInfo("自检[5]: 不用战役格子, 直接指定战役打开关卡网格=" + ok + ", 1.8 秒后统计关卡格子");
                    _selfTestDone = true;
                    _selfTestVerifyAt = now + 1.8f;
                    break;
                }
            }
        }

        /// <summary>
        /// A deadline of 0 means nothing is pending. It polls every 0.5 s until both teams have
        /// units and no placement routine is running, and quietly gives up after the deadline.
        /// </summary>
        private void TickAutoStart()
        {
            if (_autoStartDeadline <= 0f) return;
            if (Time.time > _autoStartDeadline)
            {
                _autoStartDeadline = 0f;
                return;
            }
            if (Time.time < _autoStartAt) return;
            if (TABSSceneManager.IsLoading)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }
            BaseGameMode mode = ReplayRuntime.GetCurrentGameMode();
            if (mode == null)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }

            // 必须等两边阵型都摆好了(编辑器加载需要等一阵), 不然无法开始
            bool waiting = false;
            try
            {
                if (mode.Brush != null && mode.Brush.IsRunningPlacementRoutine) waiting = true;
                TeamLayouts layouts = mode.TeamLayouts;
                if (layouts == null || !layouts.TeamLayoutHasUnits(Team.Team0) || !layouts.TeamLayoutHasUnits(Team.Team1))
                {
                    waiting = true;
                }
            }
            catch
            {
                waiting = true;
            }

            if (waiting)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }

            // The deadline is cleared before starting, so the attempt happens once even if
            // StartGame throws.
            _autoStartDeadline = 0f;
            try
            {
                // CanStartGame is non-public and is called through reflection. If it is not found,
                // the game is assumed startable. A non-bool result counts as not startable.
                MethodInfo canStart = typeof(BaseGameMode).GetMethod("CanStartGame",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                bool can = true;
                if (canStart != null)
                {
                    object res = canStart.Invoke(mode, null);
                    can = (res is bool) && (bool)res;
                }

                if (can)
                {
                    mode.StartGame();
                    LogInfo("已自动开始回放战斗");
                }
                else
                {
                    LogWarning("条件未满足，未自动开始战斗");
                }
            }
            catch (Exception e)
            {
                LogError("自动开始战斗失败: " + e.Message);
            }
        }

        /// <summary>
        /// The toast stays for 3.5 s of scaled time, while its fade-in runs on unscaled time.
        /// </summary>
        internal void ShowToast(string text)
        {
            _toastText = text;
            _toastShownAt = Time.unscaledTime;
            _toastUntil = Time.time + 3.5f;
        }

        /// <summary>
        /// Within this method later draws cover earlier ones: the panel lies over the ask card, and
        /// both lie over the HUD and toast.
        /// </summary>
        private void OnGUI()
        {
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;
            try
            {
                if (_askOpen) RefreshCursorForAsk();
                if (Time.time < _toastUntil && !string.IsNullOrEmpty(_toastText)) DrawToast();
                DrawReplayHud();
                if (_askOpen) DrawAsk();
                if (_panelOpen) DrawPanel();
            }
            catch (Exception e)
            {
                LogError("OnGUI 异常: " + e.Message);
                try { ClosePanelNow(); } catch { }
                try { if (_askOpen) ForceCloseAsk(); } catch { }
            }
        }

        private void ForceCloseAsk()
        {
            if (!_askOpen) return;
            LogWarning("询问提示: 强制收起(异常保底)");
            FinishAsk();
        }

        // ==================================================================
        //  询问确认提示框
        // ==================================================================

        internal bool IsAskOpen { get { return _askOpen; } }

        internal void AskSaveNewReplay(string key, ReplayEntryData entry)
        {
            if (entry == null) return;
            // The count is read before saving, so it excludes this clear, and a failing read shows
            // 0. For example, 3 existing entries, Red 12 and Blue 20 give "已有 3 条 · 我方 12 敌方 20".
            int have = 0;
            try { have = ReplayStore.GetEntries(key).Count; } catch { }
            OpenAsk(AskSaveNew, key, 0, entry,
                Lang.T("保存这次通关？", "Save this clear?"),
                Lang.T("已有 ", "") + have + Lang.T(" 条 · 我方 ", " existing · Red ") + entry.unitCountTeam0 + Lang.T(" 敌方 ", " · Blue ") + entry.unitCountTeam1,
                Lang.T("保存这次", "Save"), Lang.T("不保存", "Discard"));
        }

        internal void AskOverwriteReplay(string key, int seq, ReplayEntryData entry)
        {
            if (entry == null) return;
            string oldName = "";
            try
            {
                ReplayEntryData old = ReplayStore.FindEntry(key, seq);
                if (old != null) oldName = old.name;
            }
            catch { }
            // This opens an AskEditResult card with three buttons. Yes overwrites replay seq, no
            // discards and restores the original, and the third saves as a new entry. The old
            // name, when found, goes into the title.
            OpenAsk(AskEditResult, key, seq, entry,
                string.IsNullOrEmpty(oldName) ? Lang.T("修改完成 · 这次的录像怎么处理？", "Edit done · what to do with this replay?") : Lang.T("修改完成「", "Edit done on \"") + oldName + Lang.T("」怎么处理？", "\" — what now?"),
                Lang.T("新阵型 我方 ", "New formation Red ") + entry.unitCountTeam0 + Lang.T(" 敌方 ", " · Blue ") + entry.unitCountTeam1
                + Lang.T(" · 按钮从左到右: 不保存 / 覆盖原录像 / 另存为新记录(默认名+新序号)", " · Buttons left to right: Discard / Overwrite / Save as new (default name + new number)"),
                Lang.T("覆盖原录像", "Overwrite"), Lang.T("不保存", "Discard"), Lang.T("另存为新记录", "Save as new"));
        }

        private void OpenAsk(int kind, string key, int seq, ReplayEntryData entry, string title, string text, string yes, string no)
        {
            OpenAsk(kind, key, seq, entry, title, text, yes, no, null);
        }

        /// <summary>
        /// A request made while a card is open is dropped, not queued. The player gets
        /// AskTimeoutSeconds (8 s) before the card answers "no" by itself.
        /// </summary>
        private void OpenAsk(int kind, string key, int seq, ReplayEntryData entry, string title, string text, string yes, string no, string third)
        {
            if (_askOpen) return;
            _askKind = kind;
            _askKey = key;
            _askSeq = seq;
            _askEntry = entry;
            _askTitle = title;
            _askText = text;
            _askYesLabel = yes;
            _askNoLabel = no;
            _askThirdLabel = third == null ? "" : third;
            // An empty or null third label means a two-button card.
            _askHasThird = _askThirdLabel.Length > 0;
            _askOpen = true;
            _askClosing = false;
            _askAnswered = false;
            _askSlide = 0f;
            _askOpenAt = Time.unscaledTime;
            _askDeadline = Time.unscaledTime + AskTimeoutSeconds;
            try { DisableEventSystem(); } catch { }
            LockCamera();                 // 询问期间镜头锁定(别让玩家转走视角)
            LockEscapeMenu();             // 询问期间禁止 Esc 呼出原版菜单
            ShowCursorForAsk();           // 询问期间强制放出鼠标，锁死输入后绝不能让玩家摸不到光标
            // The first lock refresh in TickAsk comes 0.2 s after opening, then every 0.25 s.
            _lockRefreshAt = Time.unscaledTime + ToastFadeInTime;
            LogInfo("询问提示: " + title);
        }

        /// <summary>
        /// The state from before the ask is saved only once. A repeat call just forces the cursor
        /// visible again, so the restore still returns to the original state.
        /// </summary>
        private void ShowCursorForAsk()
        {
            if (_cursorSaved)
            {
                RefreshCursorForAsk();
                return;
            }
            try
            {
                _cursorPrevVisible = Cursor.visible;
                _cursorPrevLock = Cursor.lockState;
                _cursorSaved = true;
                RefreshCursorForAsk();
                SyncGameCursor(true);
                LogInfo("询问提示: 已放出鼠标 (原本 visible=" + _cursorPrevVisible + " lock=" + _cursorPrevLock + ")");
            }
            catch (Exception e)
            {
                LogWarning("放出鼠标失败: " + e.Message);
            }
        }

        // ===== 同步游戏内部的光标管理器 (TFBGames.CursorVisibilityController), 避免询问期间光标被它改回去 =====
        private void SyncGameCursor(bool show)
        {
            try
            {
                if (!_cursorCtlLookupDone)
                {
                    _cursorCtlLookupDone = true;
                    Assembly asm = typeof(MainMenuStateHandler).Assembly;
                    Type t = asm.GetType("TFBGames.CursorVisibilityController", false, false);
                    if (t != null)
                    {
                        _cursorCtlApply = t.GetMethod("SetLockStateAndVisibility",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _cursorCtlLockField = t.GetField("m_lockState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _cursorCtlVisibleField = t.GetField("m_visible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(t);
                        if (found != null && found.Length > 0)
                        {
                            _cursorCtl = found[0] as Behaviour;
                        }
                    }
                }
                if (_cursorCtl == null || _cursorCtlApply == null) return;

                // The Invoke argument arrays must match SetLockStateAndVisibility's parameters in
                // order: lock mode, then visibility.
                if (show)
                {
                    if (!_cursorCtlSaved)
                    {
                        _cursorCtlSaved = true;
                        // -1 marks a lock field that could not be read. On restore it becomes 0,
                        // which is CursorLockMode.None.
                        _cursorCtlPrevLock = -1;
                        _cursorCtlPrevVisible = false;
                        try
                        {
                            if (_cursorCtlLockField != null) { _cursorCtlPrevLock = (int)_cursorCtlLockField.GetValue(_cursorCtl); }
                        }
                        catch { }
                        try
                        {
                            if (_cursorCtlVisibleField != null) { _cursorCtlPrevVisible = (bool)_cursorCtlVisibleField.GetValue(_cursorCtl); }
                        }
                        catch { }
                    }
                    // 不锁定 + 可见
                    _cursorCtlApply.Invoke(_cursorCtl, new object[] { CursorLockMode.None, true });
                }
                else if (_cursorCtlSaved)
                {
                    _cursorCtlSaved = false;
                    _cursorCtlApply.Invoke(_cursorCtl, new object[] { (CursorLockMode)(_cursorCtlPrevLock < 0 ? 0 : _cursorCtlPrevLock), _cursorCtlPrevVisible });
                }
            }
            catch (Exception e)
            {
                LogWarning("同步游戏光标状态失败: " + e.Message);
            }
        }

        private void RefreshCursorForAsk()
        {
            try
            {
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
        }

        /// <summary>
        /// The game's cursor controller is restored first and Unity's Cursor second, so the values
        /// saved here are applied last.
        /// </summary>
        private void RestoreCursorAfterAsk()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                SyncGameCursor(false);
                Cursor.lockState = _cursorPrevLock;
                Cursor.visible = _cursorPrevVisible;
                LogInfo("询问提示: 鼠标状态已还原");
            }
            catch (Exception e)
            {
                LogWarning("还原鼠标状态失败: " + e.Message);
            }
        }

        /// <summary>
        /// Runs every frame while a card is open, and Update returns right after it, so no panel
        /// input is processed in the meantime.
        /// </summary>
        private void TickAsk()
        {
            if (!_askOpen) return;
            float now = Time.unscaledTime;
            // 游戏自己的状态机/脚本可能在本帧把光标再改一遍: 每帧强制压回去.
            RefreshCursorForAsk();

            // 兜底: 询问框异常地开着太久(30 秒) -> 强制收起, 绝不能把输入永久锁死.
            if (!_askClosing && now > _askOpenAt + 30f)
            {
                ForceCloseAsk();
                return;
            }

            if (now >= _lockRefreshAt)
            {
                _lockRefreshAt = now + 0.25f;
                RefreshCameraLock(false); // 镜头脚本在挑战打开/布阵阶段可能把输入又开了
                // Covers Esc menu objects that did not exist yet when the card opened.
                if (_disabledEscapes.Count == 0) LockEscapeMenu(); // 第一次尝试没找到时补锁
            }

            if (_askClosing)
            {
                // The slide-out lasts 0.16 s. At 0.08 s after answering, t = 0.5 and the card is
                // halfway out. At t ≥ 1 FinishAsk tears it down.
                float t = (now - _askCloseAt) / AskSlideOutTime;
                _askSlide = Mathf.Clamp01(1f - t);
                if (t >= 1f) FinishAsk();
                return;
            }

            _askSlide = Mathf.Clamp01((now - _askOpenAt) / AskSlideInTime);

            // 超时 = 按「不保存」处理, 绝不能卡住游戏流程
            if (!_askAnswered && now >= _askDeadline)
            {
                // The timeout goes through AnswerAsk(false), the same as clicking the left button,
                // so on an edit card it also restores the original formation and restarts.
                LogInfo("询问提示: 没有点击, 自动按「不保存」处理");
                AnswerAsk(false);
            }
        }

        /// <summary>
        /// _askAnswered lets only the first answer count, so a click and the timeout in the same
        /// frame apply once. The card still slides out if applying the answer throws, so the locks
        /// are always released.
        /// </summary>
        private void AnswerAsk(bool yes)
        {
            if (!_askOpen || _askAnswered) return;
            _askAnswered = true;
            try { ApplyAnswer(yes); }
            catch (Exception e) { LogError("询问提示处理失败: " + e); }
            _askClosing = true;
            _askCloseAt = Time.unscaledTime;
        }

        // 第三个按钮(目前只有「修改完成」的询问卡用到): 另存为一条新的录像记录.
        private void AnswerAskThird()
        {
            if (!_askOpen || _askAnswered) return;
            _askAnswered = true;
            try { ApplyAnswerThird(); }
            catch (Exception e) { LogError("询问提示处理失败(另存为新记录): " + e); }
            _askClosing = true;
            _askCloseAt = Time.unscaledTime;
        }

        /// <summary>
        /// The kind is captured before the fields are reset, because the reset sets it to AskNone
        /// and the resume check at the end needs the original value.
        /// </summary>
        private void FinishAsk()
        {
            int kind = _askKind;

            _askOpen = false;
            _askClosing = false;
            _askAnswered = false;
            _askSlide = 0f;
            _askKind = AskNone;
            _askEntry = null;
            _askKey = "";
            _askSeq = 0;
            _askText = "";
            _askTitle = "";
            _askThirdLabel = "";
            _askHasThird = false;
            _askDeadline = 0f;

            UnlockCamera();
            UnlockEscapeMenu();
            RestoreCursorAfterAsk();
            // The panel needs the EventSystem kept off while it is open, so it is restored here
            // only when no panel is showing. Otherwise the panel's own close path restores it.
            try { if (!_panelOpen) RestoreEventSystem(); } catch { }
            try
            {
                // Only the save-after-win card resumes the campaign flow. Edit cards continue
                // through KickRestartNow in their answer handlers instead.
                if (kind == AskSaveNew) ReplayEngine.ResumeCampaignFlow();
            }
            catch { }
        }

        private void ApplyAnswer(bool yes)
        {
            int kind = _askKind;
            string key = _askKey;
            int seq = _askSeq;
            ReplayEntryData entry = _askEntry;

            // 非修改类的询问卡: 退出修改模式
            if (kind != AskEditResult && kind != AskOverwrite) { try { ReplayEngine.ClearEditMode(); } catch { } }
            if (entry == null) return;

            if (kind == AskSaveNew)
            {
                if (!yes)
                {
                    LogInfo("玩家选择不保存: 这次通关不记录");
                    ShowToast(Lang.T("这次通关没有保存", "This clear was not saved"));
                    return;
                }
                // The returned count covers the key after adding and is shown as count/MaxSlots,
                // e.g. "(4/10)".
                int count2 = ReplayStore.AddEntry(key, entry.levelName, entry);
                LogInfo("已保存回放 #" + entry.seq + " [" + entry.name + "] " + entry.timeText
                    + " (我方=" + entry.unitCountTeam0 + " 敌方=" + entry.unitCountTeam1 + "), 当前共 " + count2 + " 条");
                ShowToast(Lang.T("已保存回放 · ", "Replay saved · ") + entry.name + " (" + count2 + "/" + ReplayStore.MaxSlots + ")");
                return;
            }

            if (kind == AskOverwrite || kind == AskEditResult)
            {
                if (!yes)
                {
                    LogInfo("玩家选择不保存这一次的阵型 #" + seq);
                    // 只取消编辑会让下一次循环继续用新阵型, 必须把阵型一起改回原录像.
                    ReplayEntryData original = null;
                    try { original = ReplayStore.FindEntry(key, seq); }
                    catch (Exception e) { LogWarning("不保存时读取原录像失败: " + e.Message); }
                    if (original != null)
                    {
                        try { ReplayEngine._loopEntry = original; } catch { }
                        try { ReplayEngine.SyncHudFromLoopEntry(); } catch { }
                        LogInfo("修改模式: 不保存新阵型, 重放改回录像 #" + seq + " 的原阵型");
                        ShowToast(Lang.T("没有保存 · 已恢复原录像阵型", "Discarded · original replay formation restored"));
                    }
                    else
                    {
                        LogWarning("修改模式: 原录像 #" + seq + " 已经不存在, 重放沿用当前阵型");
                        ShowToast(Lang.T("这次通关没有保存", "This clear was not saved"));
                    }
                    // 修改模式保留: 下一遍继续修改同一条录像
                    try { ReplayEngine._editSeq = seq; ReplayEngine._editKey = key; ReplayEngine._loopNextEditMode = true; } catch { }
                    ReplayEngine.KickRestartNow();
                    return;
                }
                DoOverwrite(key, seq, entry);
                ReplayEngine.KickRestartNow();
            }
        }

        private void ApplyAnswerThird()
        {
            int kind = _askKind;
            string key = _askKey;
            ReplayEntryData entry = _askEntry;

            if (entry == null) return;
            if (kind != AskEditResult)
            {
                // 目前只有「修改完成」的询问卡有第三个按钮; 其它卡误带了就当成不保存处理
                LogWarning("第三个按钮出现在非修改完成的询问卡上, 按不保存处理");
                return;
            }

            // 另存为新记录: 作为新条目加入该关卡的录像列表.
            int count = 0;
            try { count = ReplayStore.AddEntry(key, entry.levelName, entry); }
            catch (Exception e)
            {
                LogWarning("另存为新记录失败: " + e.Message);
                ShowToast(Lang.T("另存失败 · 这次的阵型没有保存", "Save-as-new failed · this formation was not saved"));
                return;
            }
            LogInfo("修改模式: 已另存为新记录 #" + entry.seq + " [" + entry.name + "]"
                + " (我方=" + entry.unitCountTeam0 + " 敌方=" + entry.unitCountTeam1 + "), 当前共 " + count + " 条");
            ShowToast(Lang.T("已另存为新记录 #", "Saved as new #") + entry.seq + " " + entry.name + " (" + count + "/" + ReplayStore.MaxSlots + ")");

            // 下一遍重摆这个新录像的阵型并继续修改(与覆盖的流程一致)
            try { ReplayEngine._loopEntry = entry; } catch { }
            try { ReplayEngine.SyncHudFromLoopEntry(); } catch { }
            // The seq is read from the entry after AddEntry has run on it, so the next card refers
            // to the newly stored record.
            try { ReplayEngine._editSeq = (ReplayEngine._loopEntry != null ? ReplayEngine._loopEntry.seq : entry.seq); ReplayEngine._editKey = key; ReplayEngine._loopNextEditMode = true; } catch { }
            ReplayEngine.KickRestartNow();
        }

        /// <summary>
        /// When ReplaceEntry returns false or throws, the entry is added as a new one so the
        /// formation is kept. _loopEntry points at the new formation in both cases.
        /// </summary>
        private void DoOverwrite(string key, int seq, ReplayEntryData entry)
        {
            bool ok = false;
            try { ok = ReplayStore.ReplaceEntry(key, seq, entry); }
            catch (Exception e) { LogWarning("覆盖失败: " + e.Message); }
            try { ReplayEngine._loopEntry = entry; } catch { }
            if (ok)
            {
                LogInfo("已用新阵型覆盖录像 #" + seq);
                ShowToast(Lang.T("已覆盖录像 #", "Formation of replay #") + seq + Lang.T(" 的阵型", " overwritten"));
            }
            else
            {
                LogWarning("覆盖录像 #" + seq + " 失败(原条目可能已删除), 改为新建一条");
                int count = ReplayStore.AddEntry(key, entry.levelName, entry);
                ShowToast(Lang.T("原录像不在了 · 已新建一条 ", "Original replay gone · created a new entry ") + entry.name + " (" + count + "/" + ReplayStore.MaxSlots + ")");
                try { ReplayEngine.SyncHudFromLoopEntry(); } catch { }
            }

            // 修改模式保留: 下一遍继续编辑刚保存的这份阵型
            // (刚存下的录像序号同步过来, 后续询问卡才能定位到正确的那条)
            try { ReplayEngine._editSeq = (ReplayEngine._loopEntry != null ? ReplayEngine._loopEntry.seq : seq); ReplayEngine._editKey = key; ReplayEngine._loopNextEditMode = true; } catch { }
            ReplayEngine.KickRestartNow();
        }

        // ===================== 询问提示框绘制 =====================
        private void DrawAsk()
        {
            EnsureResources();
            bool hasThird = _askHasThird && _askThirdLabel.Length > 0;

            // 三个按钮从左到右按含义从最「出坏结果」排到最安全: 不保存 / 覆盖原录像 / 另存为新记录
            //   只有两个按钮时保持原样: 否(左) / 是(右)
            float thirdW = hasThird ? MeasureText(_styleButton, _askThirdLabel) + 20f : 0f;
            float yesW = MeasureText(_styleButton, _askYesLabel) + 20f;
            float noW = MeasureText(_styleButton, _askNoLabel) + 20f;
            // The extra 20 px covers the gaps between buttons. With button widths of 60, 70 and 90
            // px (text plus 20 px padding each), btnNeed is 240. With a 400 px title, the width is
            // max(360, 240, 400) + 28 = 428 px. That is then kept between 360 px and 620 px or the
            // screen width minus 16.
            float btnNeed = hasThird ? (thirdW + yesW + noW + 20f) : (yesW + noW + 20f);
            float width = Mathf.Max(new float[] { hasThird ? 360f : 300f, btnNeed, MeasureText(_styleTitle, _askTitle) }) + 28f;
            width = Mathf.Clamp(width, hasThird ? 360f : 300f, Mathf.Min(620f, Screen.width - 16f));
            float height = hasThird ? 162f : 126f;

            float slide = Mathf.Clamp01(_askSlide);
            if (slide <= 0.002f) return;

            // A slide of 0.5 eases to 1 − 0.5³ = 0.875, so most of the travel happens early.
            float slideEased = 1f - Mathf.Pow(1f - slide, 3f); // 缓出: 从右侧滑入, 开始快/快到位时慢
            // At slideEased 0 the card starts at Screen.width + 12, fully off the right edge. At 1
            // it rests 18 px from that edge.
            float x = Screen.width - width - 18f + (1f - slideEased) * (width + 30f);
            float y = 18f;

            // A negative depth puts the card in front of GUI drawn by other scripts. It is reset
            // to 0 in the finally block.
            GUI.depth = -120;
            BeginFade(Mathf.Clamp01(slideEased));
            try
            {
                Rect r = new Rect(x, y, width, height);
                Fill(new Rect(r.x + 4f, r.y + 5f, r.width, r.height), new Color(0f, 0f, 0f, 0.32f));
                Fill(r, ColPanel);
                DrawBorder(r);
                Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, 3f),
                    (_askKind == AskOverwrite || _askKind == AskEditResult) ? ColDeleteHover : ColRowHover);

                GUI.Label(new Rect(r.x + 14f, r.y + 9f, r.width - 28f, 26f), _askTitle, _styleTitle);
                GUI.Label(new Rect(r.x + 14f, r.y + 36f, r.width - 28f, hasThird ? 54f : 40f), _askText, _styleRowWrap);

                // The count is rounded up, so 7.2 s left shows as 8 and it reaches 0 only at the
                // deadline.
                int seconds = Mathf.Max(0, Mathf.CeilToInt(_askDeadline - Time.unscaledTime));
                if (hasThird)
                {
                    GUI.Label(new Rect(r.x + 14f, r.yMax - 66f, r.width - 28f, 18f),
                        seconds + Lang.T(" 秒后自动不保存", " s, auto-discard"), _styleHint);
                    // 下排: 不保存 / 覆盖原录像 / 另存为新记录 (左→右)
                    float by = r.yMax - 38f, bh = 26f;
                    // Buttons are placed right to left from the card's right edge with 10 px gaps:
                    // the third button rightmost, then yes, then no.
                    Rect rThird = new Rect(r.xMax - 14f - thirdW, by, thirdW, bh);
                    Rect rYes = new Rect(rThird.x - 10f - yesW, by, yesW, bh);
                    Rect rNo = new Rect(rYes.x - 10f - noW, by, noW, bh);
                    // After an answer the buttons are drawn as plain fills with no GUI.Button, so
                    // nothing can be clicked again while the card slides out.
                    if (_askAnswered)
                    {
                        Fill(rThird, ColRowEmpty); Fill(rYes, ColRowEmpty); Fill(rNo, ColRowEmpty);
                    }
                    else
                    {
                        bool hoverThird = rThird.Contains(Event.current.mousePosition);
                        Fill(rThird, hoverThird ? ColRowHover : ColRowEmpty);
                        GUI.Label(rThird, _askThirdLabel, _styleButton);
                        if (GUI.Button(rThird, GUIContent.none, _styleInvisible))
                        {
                            LogInfo("询问提示: 点了[另存为新记录]");
                            AnswerAskThird();
                            // Returning right after an answer stops drawing the rest of the card
                            // for this event. The finally block still ends the fade and resets the
                            // depth.
                            return;
                        }
                        bool hoverYes = rYes.Contains(Event.current.mousePosition);
                        Fill(rYes, hoverYes ? ColDeleteHover : ColRowHover);
                        GUI.Label(rYes, _askYesLabel, _styleButton);
                        if (GUI.Button(rYes, GUIContent.none, _styleInvisible))
                        {
                            LogInfo("询问提示: 点了[" + _askYesLabel + "]");
                            AnswerAsk(true);
                            return;
                        }
                        bool hoverNo = rNo.Contains(Event.current.mousePosition);
                        Fill(rNo, hoverNo ? ColRowHover : ColRowEmpty);
                        GUI.Label(rNo, _askNoLabel, _styleButton);
                        if (GUI.Button(rNo, GUIContent.none, _styleInvisible))
                        {
                            LogInfo("询问提示: 点了[" + _askNoLabel + "]");
                            AnswerAsk(false);
                            return;
                        }
                    }
                }
                else
                {
                    GUI.Label(new Rect(r.x + 14f, r.yMax - 30f, 140f, 18f),
                        seconds + Lang.T(" 秒后自动不保存", " s, auto-discard"), _styleHint);
                    Rect rYes = new Rect(r.xMax - 14f - yesW, r.yMax - 37f, yesW, 26f);
                    Rect rNo = new Rect(rYes.x - 10f - noW, r.yMax - 37f, noW, 26f);
                    if (_askAnswered)
                    {
                        Fill(rYes, ColRowEmpty); Fill(rNo, ColRowEmpty);
                    }
                    else
                    {
                        bool hoverYes = rYes.Contains(Event.current.mousePosition);
                        bool hoverNo = rNo.Contains(Event.current.mousePosition);
                        Fill(rYes, hoverYes ? ColDeleteHover : ColRowHover);
                        GUI.Label(rYes, _askYesLabel, _styleButton);
                        if (GUI.Button(rYes, GUIContent.none, _styleInvisible))
                        {
                            LogInfo("询问提示: 点了[" + _askYesLabel + "]");
                            AnswerAsk(true);
                            return;
                        }
                        Fill(rNo, hoverNo ? ColRowHover : ColRowEmpty);
                        GUI.Label(rNo, _askNoLabel, _styleButton);
                        if (GUI.Button(rNo, GUIContent.none, _styleInvisible))
                        {
                            LogInfo("询问提示: 点了[" + _askNoLabel + "]");
                            AnswerAsk(false);
                            return;
                        }
                    }
                }
            }
            finally
            {
                EndFade();
                GUI.depth = 0;
            }
        }

        // ===================== 询问期间镜头/视角锁定 =====================

        private void LockCamera()
        {
            RefreshCameraLock(true);
        }

        /// <summary>
        /// Each MouseLook's allow-input state is recorded only the first time it is seen. The 0.25
        /// s refreshes force it off again without overwriting that first reading with false, and
        /// UnlockCamera restores from it.
        /// </summary>
        private void RefreshCameraLock(bool verbose)
        {
            try
            {
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(typeof(MouseLook));
                if (found == null) return;
                for (int i = 0; i < found.Length; i++)
                {
                    MouseLook ml = found[i] as MouseLook;
                    if (ml == null) continue;
                    if (!_lockedLooks.Contains(ml))
                    {
                        _lockedLooks.Add(ml);
                        _lockedLookPrev.Add(ReadAllowInput(ml));
                    }
                    ml.AlowInput(false);
                }
                if (verbose && _lockedLooks.Count > 0)
                {
                    LogInfo("询问提示: 视角已锁定 (" + _lockedLooks.Count + " 个镜头)");
                }
            }
            catch (Exception e)
            {
                if (verbose) LogWarning("锁定视角失败: " + e.Message);
            }
        }

        // 禁用 TABS 自己的 Esc 菜单脚本. 只能二选一的操作必须强制走完,
        // 不能因为玩家顺手按了 Esc 把输入锁死.
        private void LockEscapeMenu()
        {
            try
            {
                Assembly gameAsm = typeof(MainMenuStateHandler).Assembly;
                string[] typeNames =
                {
                    "Landfall.TABS.EscapeMenuHandler",
                    "EscapeMenuComponent",
                    "TFBGames.EscapeMenuComponent"
                };
                for (int tn = 0; tn < typeNames.Length; tn++)
                {
                    Type t = gameAsm.GetType(typeNames[tn], false, false);
                    if (t == null) continue;
                    UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(t);
                    if (found == null) continue;
                    for (int i = 0; i < found.Length; i++)
                    {
                        Behaviour b = found[i] as Behaviour;
                        // Behaviours already in the list are skipped, so their recorded state
                        // stays the one from before the first lock.
                        if (b == null || _disabledEscapes.Contains(b)) continue;
                        _disabledEscapes.Add(b);
                        _disabledEscapePrev.Add(b.enabled);
                        b.enabled = false;
                    }
                }
                if (_disabledEscapes.Count > 0)
                {
                    LogInfo("询问提示: 已临时关闭 Esc 菜单 (" + _disabledEscapes.Count + " 个)");
                }
            }
            catch (Exception e)
            {
                LogWarning("关闭 Esc 菜单失败: " + e.Message);
            }
        }

        private void UnlockEscapeMenu()
        {
            if (_disabledEscapes.Count == 0) return;
            for (int i = 0; i < _disabledEscapes.Count; i++)
            {
                Behaviour b = _disabledEscapes[i];
                if (b == null) continue;
                // A missing previous value defaults to enabled.
                try { b.enabled = i < _disabledEscapePrev.Count ? _disabledEscapePrev[i] : true; }
                catch (Exception e) { LogWarning("恢复 Esc 菜单失败: " + e.Message); }
            }
            _disabledEscapes.Clear();
            _disabledEscapePrev.Clear();
        }

        private void UnlockCamera()
        {
            // Both lists are cleared afterwards, so the next ask records fresh states.
            if (_lockedLooks.Count == 0) return;
            for (int i = 0; i < _lockedLooks.Count; i++)
            {
                MouseLook ml = _lockedLooks[i];
                if (ml == null) continue;
                try { ml.AlowInput(i < _lockedLookPrev.Count ? _lockedLookPrev[i] : true); }
                catch (Exception e) { LogWarning("解锁视角失败: " + e.Message); }
            }
            _lockedLooks.Clear();
            _lockedLookPrev.Clear();
            LogInfo("询问提示: 视角已解锁");
        }

        /// <summary>
        /// Assumes input was allowed when the field cannot be read, so unlocking turns input back
        /// on rather than leaving the camera frozen. The field is looked up only once.
        /// </summary>
        private bool ReadAllowInput(MouseLook ml)
        {
            try
            {
                if (!_allowInputFieldChecked)
                {
                    _allowInputFieldChecked = true;
                    _allowInputField = typeof(MouseLook).GetField("m_allowInput",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                if (_allowInputField != null) return (bool)_allowInputField.GetValue(ml);
            }
            catch { }
            return true;
        }

        // ------------------------------------------------------------------
        //  GUI 绘制
        // ------------------------------------------------------------------

        private float MeasureText(GUIStyle style, string text)
        {
            if (style == null || text == null) return 0f;
            try { return style.CalcSize(new GUIContent(text)).x; } catch { return 0f; }
        }

        /// <summary>
        /// Measures every string the panel can show, including the hint and empty-slot lines, so
        /// the width stays the same as entries come and go. The result is 28 px wider than the
        /// widest line, kept between 440 px and 660 px or the screen width minus 16.
        /// </summary>
        private float ComputePanelWidth()
        {
            EnsureResources();
            string displayName = _panelEntries.Count > 0 && !string.IsNullOrEmpty(_panelEntries[0].levelName)
                ? _panelEntries[0].levelName : ReplayRuntime.LevelName(_panelLevel, _panelCell);
            string title = Lang.T("关卡回放 v1.0.34 · ", "Replays v1.0.34 · ") + displayName + "    (" + _panelEntries.Count + "/" + ReplayStore.MaxSlots + ")";
            string hintEmpty = Lang.T("这个关卡还没有录像  ——  通关一次后会自动记录第一份阵型     ·     右键/Esc 关闭", "No replays yet — clear the level once to record your first formation     ·     Right-click/Esc to close");
            string hintFill = Lang.T("左键 = 载入(锁定)  ·  「修改」= 可改阵容  ·  右键 = 改名  ·  右键空白/Esc 关闭", "Left-click = Load (locked)  ·  \"Edit\" = adjustable  ·  Right-click = Rename  ·  Right-click empty/Esc to close");
            string hintEntry = Lang.T("条目 = 重摆那次阵型(阵型锁定，只能点开始)；「修改」= 可改阵容，打完会问是否覆盖原录像。", "Entry = replays that formation (locked, only Start). \"Edit\" = adjustable; after winning you'll be asked whether to overwrite.");
            string emptySlot = Lang.T(".  空存档位  ——  通关该关卡后会自动记录一份阵型", ".  Empty slot — a formation is recorded automatically after clearing this level");
            float width = Mathf.Max(new float[]
            {
                MeasureText(_styleTitle, title),
                MeasureText(_styleHint, hintEmpty),
                MeasureText(_styleHint, hintFill),
                MeasureText(_styleHint, hintEntry),
                MeasureText(_styleRowDim, emptySlot)
            });

            string editLabel = Lang.T("修改", "Edit");
            string deleteLabel = Lang.T("删除", "Delete");
            string confirmLabel = Lang.T("确认?", "Sure?");
            float sideBtnW = Mathf.Max(new float[] { MeasureText(_styleButton, editLabel), MeasureText(_styleButton, deleteLabel), MeasureText(_styleButton, confirmLabel) }) + 22f;
            float reserve = sideBtnW * 2f + 8f;
            for (int i = 0; i < _panelEntries.Count; i++)
            {
                ReplayEntryData en = _panelEntries[i];
                string nm = string.IsNullOrEmpty(en.name) ? (Lang.T("存档 ", "Save ") + (i + 1)) : en.name;
                string line = nm + "     " + en.timeText + Lang.T("      我方 ", "      Red ") + en.unitCountTeam0 + Lang.T(" · 敌方 ", " · Blue ") + en.unitCountTeam1;
                width = Mathf.Max(width, MeasureText(_styleRow, line) + reserve);
            }

            width += 28f;
            const float min = 440f;
            float max = Mathf.Min(660f, Screen.width - 16f);
            return Mathf.Clamp(width, min, max);
        }

        /// <summary>
        /// The height depends on MaxSlots, not on how many entries exist, so empty slots get rows
        /// too. With 10 slots: 52 + 26 + 10 × 40 + 46 = 524 px. The 52, 26 and 40 must stay equal
        /// to those in DrawPanel and RowIndexAtMouse, or right-click rows stop matching the drawn
        /// rows.
        /// </summary>
        private Rect ComputePanelRect()
        {
            int rows = ReplayStore.MaxSlots;
            const float rowH = 40f;
            const float titleH = 52f;
            const float footerH = 26f;
            const float bottomPad = 46f;
            float panelW = ComputePanelWidth();
            float panelH = titleH + footerH + rows * rowH + bottomPad;

            float x = _panelX;
            float y = _panelY;
            // Keeps an 8 px margin. When the panel is larger than the screen, Max pins it at 8.
            x = Mathf.Clamp(x, 8f, Mathf.Max(8f, Screen.width - panelW - 8f));
            y = Mathf.Clamp(y, 8f, Mathf.Max(8f, Screen.height - panelH - 8f));
            return new Rect(x, y, panelW, panelH);
        }

        /// <summary>
        /// _panelRect is refreshed on every draw, so the hit tests in Update use the rect that is
        /// actually on screen.
        /// </summary>
        private void DrawPanel()
        {
            EnsureResources();
            int rows = ReplayStore.MaxSlots;
            const float rowH = 40f;
            const float titleH = 52f;
            const float footerH = 26f;
            const float bottomPad = 46f;
            Rect panel = ComputePanelRect();
            _panelRect = panel;
            float panelW = panel.width;
            GUI.depth = -100;

            float alpha = Mathf.Clamp01(_panelAlpha);
            // Falls back to the open time when Update has not yet raised the alpha, so the first
            // frame after opening still draws.
            if (alpha <= 0.001f && !_panelClosing)
            {
                alpha = Mathf.Clamp01((Time.unscaledTime - _panelOpenAt) / PanelFadeInTime);
            }
            if (alpha <= 0f) return;

            BeginFade(alpha);
            try
            {
                Fill(panel, ColPanel);
                DrawBorder(panel);

                string displayName = _panelEntries.Count > 0 && !string.IsNullOrEmpty(_panelEntries[0].levelName)
                    ? _panelEntries[0].levelName : ReplayRuntime.LevelName(_panelLevel, _panelCell);
                GUI.Label(new Rect(panel.x + 14f, panel.y + 8f, panelW - 28f, 30f),
                    Lang.T("关卡回放 v1.0.34 · ", "Replays v1.0.34 · ") + displayName + "    (" + _panelEntries.Count + "/" + rows + ")", _styleTitle);
                GUI.Label(new Rect(panel.x + 14f, panel.y + 34f, panelW - 28f, 18f),
                    _panelEntries.Count == 0
                        ? Lang.T("这个关卡还没有录像  ——  通关一次后会自动记录第一份阵型     ·     右键/Esc 关闭", "No replays yet — clear the level once to record your first formation     ·     Right-click/Esc to close")
                        : Lang.T("左键 = 载入(锁定)  ·  「修改」= 可改阵容  ·  右键 = 改名  ·  右键空白/Esc 关闭", "Left-click = Load (locked)  ·  \"Edit\" = adjustable  ·  Right-click = Rename  ·  Right-click empty/Esc to close"),
                    _styleHint);

                float rowY = panel.y + titleH + footerH;
                for (int i = 0; i < rows; i++)
                {
                    Rect row = new Rect(panel.x + 12f, rowY, panelW - 24f, rowH - 6f);
                    bool filled = i < _panelEntries.Count;
                    bool hover = row.Contains(Event.current.mousePosition);
                    // This is the same formula as in ComputePanelWidth. Its reserve of two button
                    // widths plus 8 px keeps long row text from running under the buttons.
                    float sideBtnW = Mathf.Max(new float[] { MeasureText(_styleButton, Lang.T("修改", "Edit")), MeasureText(_styleButton, Lang.T("删除", "Delete")), MeasureText(_styleButton, Lang.T("确认?", "Sure?")) }) + 22f;
                    Rect rDelete = new Rect(row.xMax - 4f - sideBtnW, row.y + 4f, sideBtnW, row.height - 8f);
                    Rect rEdit = new Rect(rDelete.x - 8f - sideBtnW, row.y + 4f, sideBtnW, row.height - 8f);
                    Rect rLoad = new Rect(row.x, row.y, rEdit.xMin - row.x - 6f, row.height);

                    Color bg;
                    if (!filled) bg = ColRowEmpty;
                    else if (_confirmDelete == i) bg = ColRowConfirm;
                    else bg = hover ? ColRowHover : ColRow;
                    Fill(row, bg);

                    if (filled)
                    {
                        ReplayEntryData en = _panelEntries[i];
                        string nm = string.IsNullOrEmpty(en.name) ? (Lang.T("存档 ", "Save ") + (i + 1)) : en.name;
                        string line = nm + "     " + en.timeText + Lang.T("      我方 ", "      Red ") + en.unitCountTeam0 + Lang.T(" · 敌方 ", " · Blue ") + en.unitCountTeam1;
                        GUI.Label(new Rect(row.x + 10f, row.y, rLoad.width - 10f, row.height), line, _styleRowWrap);

                        bool renaming = _renameIndex >= 0;
                        // While a rename is open, the row buttons are drawn but ignore clicks.
                        if (!renaming && GUI.Button(rLoad, GUIContent.none, _styleInvisible))
                        {
                            // The entry and index are copied before closing. ClosePanelKeepCell
                            // leaves _panelLevel and _panelCell set, and LoadReplay reads them
                            // right after.
                            ReplayEntryData chosen = en;
                            int levelIndex = _panelIndex;
                            ClosePanelKeepCell();
                            GUI.depth = 0;
                            LogInfo("载入录像: 第 " + (i + 1) + " 条 [" + nm + "] (阵型锁定)");
                            ReplayEngine.LoadReplay(_panelLevel, levelIndex, _panelCell, chosen, false);
                            return;
                        }

                        bool hoverEdit = rEdit.Contains(Event.current.mousePosition);
                        Fill(rEdit, _renameIndex >= 0 ? ColRowEmpty : (hoverEdit ? ColDeleteHover : ColRowHover));
                        GUI.Label(rEdit, Lang.T("修改", "Edit"), _styleButton);
                        if (!renaming && GUI.Button(rEdit, GUIContent.none, _styleInvisible))
                        {
                            ReplayEntryData chosen = en;
                            int levelIndex = _panelIndex;
                            ClosePanelKeepCell();
                            GUI.depth = 0;
                            LogInfo("修改录像: 第 " + (i + 1) + " 条 [" + nm + "] (可改阵容)");
                            ReplayEngine.LoadReplay(_panelLevel, levelIndex, _panelCell, chosen, true);
                            return;
                        }

                        bool hoverDelete = rDelete.Contains(Event.current.mousePosition);
                        Color delColor = _confirmDelete == i ? ColDeleteConfirm : (hoverDelete ? ColDeleteHover : ColDelete);
                        Fill(rDelete, delColor);
                        GUI.Label(rDelete, _confirmDelete == i ? Lang.T("确认?", "Sure?") : Lang.T("删除", "Delete"), _styleButton);
                        if (!renaming && GUI.Button(rDelete, GUIContent.none, _styleInvisible))
                        {
                            // Deleting takes two clicks on the same row: the first arms it and
                            // turns the row red, the second deletes. The list is then reloaded
                            // because later rows move up one index.
                            if (_confirmDelete == i)
                            {
                                if (ReplayStore.DeleteEntry(_panelKey, i))
                                {
                                    LogInfo("已删除回放 #" + (i + 1) + " [" + ReplayRuntime.LevelName(_panelLevel, _panelCell) + "]");
                                }
                                _panelEntries = ReplayStore.GetEntries(_panelKey);
                                _confirmDelete = -1;
                            }
                            else
                            {
                                _confirmDelete = i;
                            }
                        }
                    }
                    else
                    {
                        GUI.Label(new Rect(row.x + 10f, row.y, row.width - 10f, row.height),
                            (i + 1).ToString() + Lang.T(".  空存档位  ——  通关该关卡后会自动记录一份阵型", ".  Empty slot — a formation is recorded automatically after clearing this level"), _styleRowDim);
                    }
                    rowY += rowH;
                }

                GUI.Label(new Rect(panel.x + 14f, panel.yMax - bottomPad + 6f, panelW - 28f, 18f),
                    Lang.T("条目 = 重摆那次阵型(阵型锁定，只能点开始)；「修改」= 可改阵容，打完会问是否覆盖原录像。", "Entry = replays that formation (locked, only Start). \"Edit\" = adjustable; after winning you'll be asked whether to overwrite."), _styleHint);

                if (_renameIndex >= 0)
                {
                    DrawRenameDialog(panel);
                }
            }
            finally
            {
                EndFade();
                GUI.depth = 0;
            }
        }

        /// <summary>
        /// Everything is rebuilt whenever the flag, the texture or the row style is missing. Fonts
        /// are tried in list order, and without one the skin's default font is used.
        /// </summary>
        private void EnsureResources()
        {
            if (_stylesReady && _texWhite != null && _styleRow != null) return;
            try
            {
                _texWhite = new Texture2D(1, 1);
                _texWhite.SetPixel(0, 0, Color.white);
                _texWhite.Apply();
                // DontSave keeps Resources.UnloadUnusedAssets from freeing the texture between
                // scenes.
                _texWhite.hideFlags = HideFlags.DontSave;

                string[] names = { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Arial Unicode MS", "Segoe UI" };
                try
                {
                    _uiFont = Font.CreateDynamicFontFromOSFont(names, 16);
                }
                catch (Exception e)
                {
                    LogWarning("创建中文字体失败: " + e.Message);
                }
                if (_uiFont == null) _uiFont = GUI.skin.font;

                _styleTitle = NewStyle(19, ColTitle, TextAnchor.MiddleLeft, FontStyle.Bold);
                _styleRow = NewStyle(15, ColText, TextAnchor.MiddleLeft, FontStyle.Normal);
                _styleRowDim = NewStyle(15, ColDim, TextAnchor.MiddleLeft, FontStyle.Normal);
                _styleHint = NewStyle(12, ColDim, TextAnchor.MiddleLeft, FontStyle.Normal);
                _styleButton = NewStyle(14, ColText, TextAnchor.MiddleCenter, FontStyle.Bold);
                _styleToast = NewStyle(15, ColTitle, TextAnchor.MiddleCenter, FontStyle.Bold);
                _styleRowWrap = NewStyle(14, ColText, TextAnchor.UpperLeft, FontStyle.Normal);
                _styleRowWrap.wordWrap = true;
                _styleRowWrap.clipping = TextClipping.Overflow;
                _styleHudTitle = NewStyle(24, ColTitle, TextAnchor.MiddleLeft, FontStyle.Bold);
                _styleHudSub = NewStyle(17, ColDim, TextAnchor.MiddleLeft, FontStyle.Normal);

                _styleInvisible = new GUIStyle();
                _styleInvisible.normal.background = null;
                _styleInvisible.hover.background = null;
                _styleInvisible.active.background = null;
                _styleInvisible.focused.background = null;
                _styleInvisible.font = _uiFont;

                try
                {
                    _styleInput = new GUIStyle(GUI.skin.textField);
                    _styleInput.font = _uiFont;
                    _styleInput.fontSize = 16;
                    _styleInput.alignment = TextAnchor.MiddleLeft;
                    _styleInput.padding = new RectOffset(8, 8, 4, 4);
                }
                catch
                {
                    _styleInput = null;
                }

                _stylesReady = true;
            }
            catch (Exception e)
            {
                LogError("GUI 初始化失败: " + e.Message);
            }
        }

        private GUIStyle NewStyle(int size, Color color, TextAnchor anchor, FontStyle fontStyle)
        {
            return new GUIStyle
            {
                font = _uiFont,
                fontSize = size,
                alignment = anchor,
                fontStyle = fontStyle,
                normal = { textColor = color },
                hover = { textColor = color },
                active = { textColor = color },
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(6, 6, 0, 0)
            };
        }

        /// <summary>
        /// Only one saved color is kept, so fades must not nest. Each BeginFade is paired with an
        /// EndFade, placed in finally wherever drawing can return early.
        /// </summary>
        private void BeginFade(float alpha)
        {
            _guiAlpha = Mathf.Clamp01(alpha);
            _guiColorSaved = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _guiAlpha);
        }

        private void EndFade()
        {
            GUI.color = _guiColorSaved;
            _guiAlpha = 1f;
        }

        /// <summary>
        /// GUI.color is set to the fill color with its alpha scaled by the current fade, then put
        /// back, so fills fade along with the labels.
        /// </summary>
        private void Fill(Rect rect, Color color)
        {
            if (_texWhite == null) return;
            Color oldC = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, color.a * _guiAlpha);
            GUI.DrawTexture(rect, _texWhite);
            GUI.color = oldC;
        }

        private void DrawBorder(Rect r)
        {
            Fill(new Rect(r.x, r.y, r.width, 1f), ColBorder);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), ColBorder);
            Fill(new Rect(r.x, r.y, 1f, r.height), ColBorder);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), ColBorder);
        }

        /// <summary>
        /// Opacity ramps in over 0.2 s and out over the last 0.45 s, taking the smaller of the two.
        /// 0.1 s after showing gives 0.5, and 0.3 s before the end gives 0.3 / 0.45 ≈ 0.67.
        /// </summary>
        private void DrawToast()
        {
            EnsureResources();
            float shown = Time.unscaledTime - _toastShownAt;
            float remaining = _toastUntil - Time.time;
            float enter = Mathf.Min(1f, shown / ToastFadeInTime);
            if (remaining < ToastFadeOutTime) enter = Mathf.Min(enter, remaining / ToastFadeOutTime);
            enter = Mathf.Clamp01(enter);
            if (enter <= 0f) return;
            BeginFade(enter);

            const float toastH = 40f;
            const float toastW = 420f;
            Rect r = new Rect((Screen.width - toastW) * 0.5f, 24f, toastW, toastH);
            Fill(r, new Color(0.09f, 0.10f, 0.12f, 0.95f));
            DrawBorder(r);
            GUI.Label(r, _toastText, _styleToast);
            EndFade();
        }

        /// <summary>
        /// Disarming hides the HUD at once. Otherwise it fades in over 0.35 s and out over 0.45 s.
        /// A zero delta is treated as 16 ms so the fade still moves.
        /// </summary>
        private void TickReplayHud()
        {
            bool armed = false;
            try { armed = ReplayEngine.HudArmed; } catch { }
            if (!armed)
            {
                _hudAlpha = 0f;
                return;
            }

            bool show = false;
            try { show = ReplayEngine.ReplayHudShouldShow(); } catch { }
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) dt = 0.016f;
            if (show)
            {
                _hudAlpha = Mathf.Clamp01(_hudAlpha + dt / HudFadeInTime);
            }
            else
            {
                _hudAlpha = Mathf.Clamp01(_hudAlpha - dt / HudFadeOutTime);
            }
        }

        private void DrawReplayHud()
        {
            float alpha = Mathf.Clamp01(_hudAlpha);
            if (alpha <= 0.002f) return;

            EnsureResources();
            if (_styleHudTitle == null || _styleHudSub == null) return;

            string name = ReplayEngine._hudName;
            if (string.IsNullOrEmpty(name)) name = Lang.T("录像 #", "Replay #") + ReplayEngine._hudSeq;
            string title = Lang.T("回放中 · #", "Replaying · #") + ReplayEngine._hudSeq + " " + name;
            string level = ReplayEngine._hudLevelName;
            if (string.IsNullOrEmpty(level)) level = Lang.T("当前关卡", "Current level");
            // The run number is shown only from the second pass on.
            if (ReplayEngine._loopCount > 1) level += Lang.T(" · 第 ", " · Run ") + ReplayEngine._loopCount + Lang.T(" 遍", "");
            level += ReplayEngine._hudEdit
                ? Lang.T(" · 修改模式(可改阵)", " · Edit mode (adjustable)")
                : Lang.T(" · 阵型已锁定", " · Formation locked");

            float titleW = _styleHudTitle.CalcSize(new GUIContent(title)).x;
            float subW = _styleHudSub.CalcSize(new GUIContent(level)).x;
            // The width is the text plus 88 px, at least 400 and at most 62% of the screen. On a
            // 1920 px screen the cap is 1190.4.
            float width = Mathf.Clamp(Mathf.Max(titleW, subW) + 88f, 400f, Mathf.Max(400f, Screen.width * 0.62f));
            float height = 92f;
            Rect r = new Rect(22f, Screen.height - height - 22f, width, height);

            GUI.depth = 20;
            BeginFade(alpha);
            try
            {
                Fill(new Rect(r.x + 5f, r.y + 6f, r.width, r.height), new Color(0f, 0f, 0f, 0.34f));
                Fill(r, ColPanel);
                DrawBorder(r);
                Fill(new Rect(r.x + 1f, r.y + 1f, 5f, r.height - 2f), ColRowHover);
                Fill(new Rect(r.x + 20f, r.y + 29f, 12f, 12f), ColDeleteHover);
                GUI.Label(new Rect(r.x + 40f, r.y + 12f, r.width - 58f, 36f), title, _styleHudTitle);
                GUI.Label(new Rect(r.x + 41f, r.y + 52f, r.width - 58f, 26f), level, _styleHudSub);
            }
            finally
            {
                EndFade();
                GUI.depth = 0;
            }
        }

        private void MigrateEntryNames(TABSCampaignLevelAsset level)
        {
            try
            {
                if (level == null) return;
                string correct = ReplayRuntime.LevelName(level);
                LogInfo("关卡显示名: [" + correct + "] (原始: [" + (level.Entity == null ? "null" : level.Entity.Name) + "])");
                ReplayStore.NormalizeSetName(_panelKey, correct);
                LogInfo("整理后存档名: " + DescribeEntries(_panelEntries));
            }
            catch (Exception e)
            {
                LogWarning("整理存档名字失败: " + e.Message);
            }
        }

        private static string DescribeEntries(List<ReplayEntryData> list)
        {
            if (list == null || list.Count == 0) return "(空)";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(" | ");
                ReplayEntryData en = list[i];
                sb.Append(en == null ? "null" : ("#" + (i + 1) + " " + en.name));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors the row layout of DrawPanel. Rows begin 78 px below the panel top at a 40 px
        /// pitch, so a point 150 px below the top gives (150 − 78) / 40 = 1.8, which is row 1. The
        /// 6 px gap under each drawn row counts toward the row above. Empty slots return -1, so
        /// right-clicking one closes the panel.
        /// </summary>
        private int RowIndexAtMouse()
        {
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (!_panelRect.Contains(mp)) return -1;
            if (mp.x < _panelRect.x + 12f || mp.x > _panelRect.xMax - 12f) return -1;
            float rowTop = _panelRect.y + 52f + 26f;
            float rel = mp.y - rowTop;
            if (rel < 0f) return -1;
            int idx = Mathf.FloorToInt(rel / 40f);
            if (idx < 0 || idx >= ReplayStore.MaxSlots) return -1;
            if (idx >= _panelEntries.Count) return -1;
            return idx;
        }

        /// <summary>
        /// Starting a rename drops any armed delete.
        /// </summary>
        private void BeginRename(int index)
        {
            if (index < 0 || index >= _panelEntries.Count) return;
            ReplayEntryData en = _panelEntries[index];
            _renameIndex = index;
            _renameText = en == null || en.name == null ? "" : en.name;
            _renameFocus = true;
            _confirmDelete = -1;
            LogInfo("开始改名: 第 " + (index + 1) + " 条 [" + _renameText + "]");
        }

        private void CancelRename()
        {
            _renameIndex = -1;
            _renameText = "";
            _renameFocus = false;
        }

        private void ApplyRename()
        {
            if (_renameIndex < 0) return;
            string text = _renameText;
            int index = _renameIndex;
            // The logged name is read back from the store and falls back to the typed text only
            // when the row is gone.
            if (ReplayStore.RenameEntry(_panelKey, index, text))
            {
                _panelEntries = ReplayStore.GetEntries(_panelKey);
                string shown = (index < _panelEntries.Count && _panelEntries[index] != null)
                    ? _panelEntries[index].name : text;
                LogInfo("已改名: 第 " + (index + 1) + " 条 -> [" + shown + "]");
            }
            CancelRename();
        }

        private void DrawRenameDialog(Rect panel)
        {
            string prompt = Lang.T("给第 ", "Rename save #") + (_renameIndex + 1) + Lang.T(" 份存档改名", "");
            string hint = Lang.T("回车确定 · Esc 取消 · 留空则恢复默认名（关卡名 + 序号）", "Enter = confirm · Esc = cancel · empty restores default name (level name + number)");
            float width = Mathf.Max(new float[] { 420f, MeasureText(_styleRow, prompt), MeasureText(_styleHint, hint) }) + 32f;
            width = Mathf.Clamp(width, 360f, Mathf.Min(560f, panel.width - 24f));
            float height = 142f;
            Rect r = new Rect(panel.x + (panel.width - width) * 0.5f, panel.y + 120f, width, height);

            Fill(r, ColPanel);
            DrawBorder(r);

            GUI.Label(new Rect(r.x + 16f, r.y + 10f, width - 32f, 26f), prompt, _styleRow);
            GUI.Label(new Rect(r.x + 16f, r.y + 38f, width - 32f, 18f), hint, _styleHint);

            GUIStyle fieldStyle = _styleInput != null ? _styleInput : GUI.skin.textField;
            GUI.SetNextControlName("LR_RENAME_FIELD");
            // Input is capped at 40 characters.
            string edited = GUI.TextField(new Rect(r.x + 16f, r.y + 62f, width - 32f, 28f), _renameText, 40, fieldStyle);
            if (edited != _renameText) _renameText = edited;
            // Focus is requested only on the first draw, so the player can click elsewhere in the
            // dialog afterwards.
            if (_renameFocus)
            {
                _renameFocus = false;
                GUI.FocusControl("LR_RENAME_FIELD");
            }

            float okW = MeasureText(_styleButton, Lang.T("确定", "OK")) + 22f;
            float cancelW = MeasureText(_styleButton, Lang.T("取消", "Cancel")) + 22f;
            Rect rCancel = new Rect(r.xMax - 16f - cancelW, r.yMax - 34f, cancelW, 24f);
            Rect rOk = new Rect(rCancel.x - 10f - okW, r.yMax - 34f, okW, 24f);

            Fill(rOk, ColDeleteHover);
            GUI.Label(rOk, Lang.T("确定", "OK"), _styleButton);
            if (GUI.Button(rOk, GUIContent.none, _styleInvisible)) ApplyRename();

            Fill(rCancel, ColDelete);
            GUI.Label(rCancel, Lang.T("取消", "Cancel"), _styleButton);
            if (GUI.Button(rCancel, GUIContent.none, _styleInvisible)) CancelRename();
        }

        /// <summary>
        /// On unload, camera input and the EventSystem are handed back and pending store data is
        /// written.
        /// </summary>
        private void OnDestroy()
        {
            try { UnlockCamera(); } catch { }
            try { RestoreEventSystem(); } catch { }
            try { ReplayStore.SaveIfNeeded(); } catch { }
        }
    }
}
