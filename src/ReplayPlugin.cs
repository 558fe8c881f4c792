/*
 * Lets the player right-click a campaign level cell to open a panel of that level's stored
 * formations, and asks after a win whether to keep the new one. Awake binds config and installs
 * Harmony patches. Update runs timers, the ask card and the panel, and turns a right-click over a
 * recognised cell into an open panel; OnGUI draws what Update set up and handles the panel's
 * button clicks. The panel and the ask card share one saved EventSystem state, so the game UI
 * stays off until both are gone. An ask card also locks camera look, Esc menu components and the
 * cursor until FinishAsk undoes them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace TabsLevelReplay
{
    /// <summary>
    /// Registers the plugin with BepInEx; the same identifier string is reused as the Harmony
    /// instance id in ApplyAllPatches.
    /// </summary>
    [BepInPlugin("com.braberen.tabs.levelreplay", "TABS Level Replay", "1.0.40")]
    public class ReplayPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static handle to the running plugin, assigned first thing in Awake.
        /// </summary>
        internal static ReplayPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Becomes true in Awake; Update and LateUpdate do nothing until then.
        /// </summary>
        private static bool _logReady;

        // 配置
        internal ConfigEntry<bool> _cfgEnabled;
        private ConfigEntry<bool> _cfgAutoStart;
        /// <summary>
        /// Copied into ReplayStore.MaxSlots once at startup; MaxSlots then sets both the panel
        /// height and how many rows DrawPanel draws.
        /// </summary>
        private ConfigEntry<int> _cfgSlots;
        private ConfigEntry<bool> _cfgSelfTest;

        // 自检
        private bool _selfTestDone;
        /// <summary>
        /// _selfTestStage steps through 0, 1, 2 and 3 in TickSelfTest; _selfTestAt is the next time
        /// a stage may run, and _selfTestVerifyAt, when above zero, schedules a delayed probe of
        /// the grid that was just opened.
        /// </summary>
        private int _selfTestStage;
        private float _selfTestAt;
        private float _selfTestVerifyAt;

        // Replay panel open
        private bool _panelOpen;
        /// <summary>
        /// Together with _esPreviousState and _esRef, records the EventSystem switched off by
        /// DisableEventSystem so RestoreEventSystem can put back exactly its old enabled flag.
        /// </summary>
        private bool _esDisabled;
        private bool _esPreviousState;
        private EventSystem _esRef;
        /// <summary>
        /// -1 means no campaign index is known for the opened cell; TryOpenPanel fills it from the
        /// cell or from the current campaign.
        /// </summary>
        private int _panelIndex = -1;
        private TABSCampaignLevelAsset _panelLevel;
        private GameObject _panelCell;
        /// <summary>
        /// Store key whose entries the panel shows; delete, rename and name normalisation all go
        /// through this key.
        /// </summary>
        private string _panelKey = "";
        private List<ReplayEntryData> _panelEntries = new List<ReplayEntryData>();
        /// <summary>
        /// Requested top-left of the panel in GUI coordinates (y measured from the top), set 16 px
        /// right of and below the click; ComputePanelRect clamps it to the screen.
        /// </summary>
        private float _panelX;
        private float _panelY;
        private Rect _panelRect = new Rect(0, 0, 0, 0);
        /// <summary>
        /// Row indexes with -1 meaning no row is waiting for delete confirmation or being renamed.
        /// </summary>
        private int _confirmDelete = -1;
        private int _renameIndex = -1;
        private string _renameText = "";
        private bool _renameFocus;

        /// <summary>
        /// Keyed by entry object reference, so entries reloaded from the store get a fresh
        /// analysis; Update empties the cache every 1.5 s while the panel is open, so locked rows
        /// can unlock.
        /// </summary>
        private readonly Dictionary<ReplayEntryData, List<MissingUnitInfo>> _missingCache = new Dictionary<ReplayEntryData, List<MissingUnitInfo>>();
        /// <summary>
        /// Data of the locked row the tooltip points at; it outlives the hover so the tooltip can
        /// fade out after the mouse leaves the row.
        /// </summary>
        private ReplayEntryData _tipEntry;
        private List<MissingUnitInfo> _tipMiss;
        private Rect _tipRect;
        private int _hoverBadgeIndex = -1;
        private float _hoverAlpha;
        private float _missingRefreshAt;

        // 条目交互窗口
        private const int AskNone = 0;
        private const int AskSaveNew = 1;
        private const int AskOverwrite = 2;
        private const int AskEditResult = 3;
        private const int AskChoiceNo = 0;
        private const int AskChoiceYes = 1;
        private const int AskChoiceThird = 2;
        /// <summary>
        /// Durations in seconds of each 0→1 or 1→0 ramp; for example the panel reaches half opacity
        /// 0.08 s after opening.
        /// </summary>
        private const float AskSlideInTime = 0.24f;
        private const float AskSlideOutTime = 0.16f;
        /// <summary>
        /// An ask card nobody clicks is answered as "no" this many seconds after it opened.
        /// </summary>
        private const float AskTimeoutSeconds = 8f;
        private const float PanelFadeInTime = 0.16f;
        private const float PanelFadeOutTime = 0.12f;
        private const float ToastFadeInTime = 0.2f;
        private const float ToastFadeOutTime = 0.45f;
        private const float HudFadeInTime = 0.35f;
        private const float HudFadeOutTime = 0.45f;
        /// <summary>
        /// _askAnswered blocks a second answer while the card slides out; _askClosing and
        /// _askCloseAt drive that slide-out, and FinishAsk runs when it ends.
        /// </summary>
        private bool _askOpen;
        private int _askKind;
        private int _askSeq;
        private string _askKey = "";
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
        /// <summary>
        /// Parallel lists: index i pairs a camera look component with the input flag it had before
        /// locking, which UnlockCamera restores. _disabledEscapes and _disabledEscapePrev work the
        /// same way for Esc menu behaviours.
        /// </summary>
        private float _lockRefreshAt;
        private List<MouseLook> _lockedLooks = new List<MouseLook>();
        private List<bool> _lockedLookPrev = new List<bool>();
        private List<Behaviour> _disabledEscapes = new List<Behaviour>();
        private List<bool> _disabledEscapePrev = new List<bool>();
        /// <summary>
        /// The reflection lookup of MouseLook's input field runs once; _allowInputFieldChecked
        /// stops further lookups even when the field was not found.
        /// </summary>
        private FieldInfo _allowInputField;
        private bool _allowInputFieldChecked;

        // 操作提示
        private string _toastText = "";
        private float _toastUntil;
        private float _toastShownAt;
        /// <summary>
        /// Current fade factor that Fill multiplies into every drawn rectangle; BeginFade sets it
        /// and EndFade resets it to 1 together with the saved GUI.color.
        /// </summary>
        private float _guiAlpha = 1f;
        private Color _guiColorSaved = Color.white;
        private float _panelAlpha;
        private float _panelOpenAt;
        /// <summary>
        /// Counts delayed language diagnostics already logged; Update logs two, at 6 s and 12 s
        /// after startup.
        /// </summary>
        private int _langSnapshots;

        // 结束关闭面板
        private bool _panelClosing;

        // 自动开始战斗
        private float _autoStartAt;
        private float _autoStartDeadline;

        // 视觉化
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
        private static readonly Color ColLockRow = new Color(0.30f, 0.10f, 0.10f, 1f);

        /// <summary>
        /// Built lazily by EnsureResources; _texWhite is a 1×1 white texture that GUI.color tints
        /// to draw every filled rectangle.
        /// </summary>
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
        /// <summary>
        /// With non-null _texWhite and _styleRow, lets EnsureResources return at once on later
        /// calls.
        /// </summary>
        private bool _stylesReady;

        // Replay info panel
        private float _hudAlpha;

        /// <summary>
        /// Unity cursor state from before the first ask card, restored by RestoreCursorAfterAsk.
        /// </summary>
        private bool _cursorSaved;
        private CursorLockMode _cursorPrevLock;
        private bool _cursorPrevVisible = true;
        /// <summary>
        /// The game's cursor controller and its members are looked up once per plugin lifetime;
        /// _cursorCtlPrevLock of -1 means its lock state could not be read, and the restore then
        /// uses CursorLockMode.Locked.
        /// </summary>
        private Behaviour _cursorCtl;
        private MethodInfo _cursorCtlApply;
        private bool _cursorCtlLookupDone;
        private bool _cursorCtlSaved;
        private int _cursorCtlPrevLock = -1;
        private bool _cursorCtlPrevVisible;
        private FieldInfo _cursorCtlLockField;
        private FieldInfo _cursorCtlVisibleField;

        /// <summary>
        /// Result of resolving a clicked object: the level asset plus an optional card name, a
        /// campaign index (-1 when the cell has none) and a Source tag that only feeds log lines.
        /// </summary>
        private sealed class ResolvedCell
        {
            public GameObject GO;
            public TABSCampaignLevelAsset Level;
            public string CardName;
            public int Index = -1;
            public string Source = "";
        }

        // Static logging methods
        internal static void LogInfo(string msg)
        {
            // Drops the message while Log is unset, so these helpers can be called before Awake
            // has run.
            if (Log != null) Log.LogInfo(msg);
        }

        internal static void LogWarning(string msg)
        {
            if (Log != null) Log.LogWarning(msg);
        }

        internal static void LogError(string msg)
        {
            if (Log != null) Log.LogError(msg);
        }

        /// <summary>
        /// True from OpenAsk until FinishAsk, including the slide-out.
        /// </summary>
        internal bool IsAskOpen
        {
            get { return _askOpen; }
        }

        void Awake()
        {
            // Instance, Log and _logReady are set before the try block, so logging works even when
            // config or store setup throws.
            Instance = this;
            Log = Logger;
            _logReady = true;
            try
            {
                _cfgEnabled = Config.Bind("General", "Enabled", true, "总开关：关闭后不记录也不显示回放面板。");
                _cfgAutoStart = Config.Bind("General", "AutoStartReplay", false, "载入回放阵型后是否自动开始战斗。默认关闭：阵型摆好后停在布阵界面，自己点开始（更稳）。");
                _cfgSlots = Config.Bind("General", "MaxSlotsPerLevel", 10, "每个关卡保留的回放数量上限 (默认 10，超出时覆盖最旧的一条)。");
                _cfgSelfTest = Config.Bind("Debug", "SelfTestOpenGrid", false, "调试用：启动后在主菜单自动打开一次战役关卡网格并写日志，用来验证返回关卡界面的代码路径。正常游玩请保持 false。");

                // MaxSlots is set before Init so the store starts with the configured limit.
                ReplayStore.MaxSlots = _cfgSlots.Value;
                ReplayStore.Init();
                LogInfo("TABS Level Replay v1.0.40 已启动");
                LogInfo("语言判定: " + Lang.LastDiagnostic());
                LogInfo("回放数据目录: " + ReplayStore.DirectoryPath);
                // Patches are installed only if every step above succeeded; an earlier exception
                // skips all of them and is only logged.
                ApplyAllPatches();
            }
            catch (Exception e)
            {
                LogError("初始化失败: " + e);
            }
        }

        private void ApplyAllPatches()
        {
            // Each patch class is applied through ApplyPatch with its own try, so one failing
            // target does not stop the others.
            Harmony harmony = new Harmony("com.braberen.tabs.levelreplay");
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
            // The battle button type is resolved by name at runtime, so it is patched separately
            // from the attribute-based classes above.
            ApplyReflectionBattleButtonPatch(harmony);
        }

        private void ApplyReflectionBattleButtonPatch(Harmony harmony)
        {
            try
            {
                // AccessTools.TypeByName is tried first; if it returns null, each loaded assembly
                // is asked for the type directly, skipping assemblies that throw during lookup.
                Type type = AccessTools.TypeByName("CustomContentBattleButton");
                if (type == null)
                {
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            Type t = asm.GetType("CustomContentBattleButton");
                            if (t != null)
                            {
                                type = t;
                                break;
                            }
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
                var prefix = new HarmonyMethod(typeof(ReplayPlugin), "Prefix_BattleButtonRightClick");
                // Only a prefix is attached; Prefix_BattleButtonRightClick decides per click
                // whether the original handler runs.
                harmony.Patch(method, prefix: prefix);
                LogInfo("补丁已安装: CustomContentBattleButton.OnPointerClick (右键接管查看存档)");
            }
            catch (Exception e)
            {
                LogError("补丁安装失败 [CustomContentBattleButton]: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original OnPointerClick, so a right-click
        /// never reaches the button's own handler and Update can open the panel instead. Any other
        /// button, a null event or an exception returns true and the click behaves as before.
        /// </summary>
        private static bool Prefix_BattleButtonRightClick(PointerEventData eventData)
        {
            try
            {
                if (eventData != null && eventData.button == PointerEventData.InputButton.Right)
                {
                    // 右键交给回放面板, 屏蔽按钮原有的右键处理
                    return false;
                }
            }
            catch { }
            return true;
        }

        private void ApplyPatch(Harmony harmony, Type patchType, string label)
        {
            try
            {
                // CreateClassProcessor reads the Harmony attributes on patchType to find its
                // target; label is used only in the log lines.
                harmony.CreateClassProcessor(patchType).Patch();
                LogInfo("补丁已安装: " + label);
            }
            catch (Exception e)
            {
                LogError("补丁安装失败 [" + label + "]: " + e.Message);
            }
        }

        void Update()
        {
            // Nothing runs before Awake or while the Enabled setting is off.
            if (!_logReady) return;
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;
            try
            {
                // Styles are also built here, not just in OnGUI, so TryOpenPanel can measure text
                // for the panel width before the first draw.
                if (_styleRow == null) EnsureResources();
                if (_langSnapshots < 2)
                {
                    // Logs the language diagnosis again at 6 s and 12 s of unscaled time, one
                    // snapshot per frame once its threshold has passed.
                    float[] snaps = new float[] { 6f, 12f };
                    if (Time.unscaledTime >= snaps[_langSnapshots])
                    {
                        LogInfo("语言判定(延迟 #" + (_langSnapshots + 1) + "): " + Lang.LastDiagnostic());
                        _langSnapshots++;
                    }
                }

                // Fallback: if neither the panel nor an ask card is open but the EventSystem is
                // still off, turn it back on.
                if (!_panelOpen && !_askOpen && _esDisabled)
                {
                    RestoreEventSystem();
                }

                // These ticks run before the early returns below, so auto-start, the self-test,
                // the engine watchdogs and the HUD keep going while a panel or ask card is open.
                TickAutoStart();
                TickSelfTest();
                ReplayEngine.TickLoadWatchdog();
                ReplayEngine.TickReplayExit();
                ReplayEngine.TickCurtainGuard();
                TickReplayHud();

                // An open ask card owns input: the panel neither animates nor reacts to keys while
                // it is up.
                if (_askOpen)
                {
                    TickAsk();
                    return;
                }

                if (_panelOpen)
                {
                    if (_panelClosing)
                    {
                        // Fade-out step: with PanelFadeOutTime at 0.12 s and a 1/60 s frame, alpha
                        // drops about 0.14 per frame, so the panel is gone in about seven frames.
                        _panelAlpha = Mathf.Clamp01(_panelAlpha - Time.unscaledDeltaTime / PanelFadeOutTime);
                        if (_panelAlpha <= 0f) ClosePanelComplete();
                        return;
                    }

                    // Fade-in is derived from the open time rather than accumulated, so a slow
                    // frame cannot overshoot; 0.08 s after opening alpha is 0.5.
                    _panelAlpha = Mathf.Clamp01((Time.unscaledTime - _panelOpenAt) / PanelFadeInTime);
                    // Every 1.5 s the missing-unit analysis and the runtime asset cache are
                    // dropped, so a row locked for missing units unlocks once those units become
                    // available.
                    if (Time.unscaledTime - _missingRefreshAt > 1.5f)
                    {
                        _missingRefreshAt = Time.unscaledTime;
                        _missingCache.Clear();
                        ReplayRuntime.ResetAssetCache();
                    }

                    TickMissingHover();
                    // While renaming, Esc or a right-click cancels and Enter applies; every other
                    // panel key is ignored so typing a name cannot close the panel.
                    if (_renameIndex >= 0)
                    {
                        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelRename(); return; }
                        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { ApplyRename(); return; }
                        return;
                    }
                    if (Input.GetKeyDown(KeyCode.Escape)) { ClosePanel(); return; }
                    // A right-click on a filled row starts renaming it; a right-click anywhere
                    // else, including empty slots and outside the panel, closes the panel.
                    if (Input.GetMouseButtonDown(1))
                    {
                        int rowIndex = RowIndexAtMouse();
                        if (rowIndex >= 0) { BeginRename(rowIndex); return; }
                        ClosePanel();
                        return;
                    }
                    if (Input.GetMouseButtonDown(0))
                    {
                        // Input.mousePosition has its origin at the bottom-left while IMGUI rects
                        // use the top-left, so y is flipped before the hit test. Left clicks
                        // inside the panel are left to the invisible buttons in DrawPanel.
                        Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                        if (!_panelRect.Contains(mp)) ClosePanel();
                    }
                    return;
                }

                if (Input.GetMouseButtonDown(1))
                {
                    // No panel opens during a scene load.
                    if (TABSSceneManager.IsLoading) return;
                    TryOpenPanel();
                }
            }
            catch (Exception e)
            {
                LogError("Update 异常: " + e.Message);
                // Any exception closes the panel at once so the EventSystem is not left disabled.
                try { ClosePanelNow(); } catch { }
            }
        }

        void LateUpdate()
        {
            if (!_logReady) return;
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;
            // Runs after every Update of the frame, so the cursor is freed again even if game code
            // re-locked it during the frame.
            if (_askOpen) RefreshCursorForAsk();
        }

        private void TryOpenPanel()
        {
            // A right-click that hits no recognised cell only logs the components under the
            // cursor.
            ResolvedCell cell = ResolveCellUnderCursor();
            if (cell == null)
            {
                LogNoCellDiagnostic();
                return;
            }
            TABSCampaignLevelAsset level = cell.Level;
            if (level == null) return;

            int idx = cell.Index;
            // Cells that carry no campaign index get one looked up from the current campaign.
            if (idx < 0) idx = ReplayRuntime.FindIndexInCurrentCampaign(level);
            bool selected = false;
            // Only used in the log line below.
            try { selected = CampaignPlayerDataHolder.SelectedCampaign != null; } catch { }

            // The card's own text wins over the level's name when the cell provides it.
            string displayName = !string.IsNullOrEmpty(cell.CardName) ? cell.CardName : ReplayRuntime.LevelName(level, cell.GO);
            string[] keys = ReplayRuntime.LevelKeys(level);
            // A level without any store key cannot have entries, so no panel opens for it.
            if (keys.Length == 0)
            {
                LogInfo("右击关卡(无可识别标识): " + displayName + " 来源=" + cell.Source + DiagLevelInfo(level));
                return;
            }

            LogInfo("右击关卡: " + displayName + " 索引=" + idx + " 战役已选中=" + selected
                + " 来源=" + cell.Source + DiagLevelInfo(level));

            _panelLevel = level;
            _panelCell = cell.GO;
            _panelIndex = idx;
            // The first key is the default; the second is used only when the first has no entries
            // and the second has some. Example: keys A and B, A empty and B holding two entries,
            // so the panel shows B's two entries and edits under B.
            _panelKey = keys[0];
            _panelEntries = ReplayStore.GetEntries(_panelKey);
            if (_panelEntries.Count == 0 && keys.Length > 1)
            {
                List<ReplayEntryData> fallback = ReplayStore.GetEntries(keys[1]);
                if (fallback.Count > 0) { _panelKey = keys[1]; _panelEntries = fallback; }
            }
            // Hover, tooltip and cache state left from a previous opening is cleared so a stale
            // tooltip or missing-unit result cannot show on this level.
            _confirmDelete = -1;
            _missingCache.Clear();
            _hoverBadgeIndex = -1;
            _hoverAlpha = 0f;
            _tipEntry = null;
            _tipMiss = null;
            _tipRect = Rect.zero;
            ReplayRuntime.ResetAssetCache();
            // Runs after _panelKey is chosen, since it normalises names stored under that key.
            MigrateEntryNames(level);
            // Panel origin is 16 px right of and below the cursor, with y flipped into top-left
            // GUI coordinates.
            _panelX = Input.mousePosition.x + 16f;
            _panelY = Screen.height - Input.mousePosition.y + 16f;
            _panelOpen = true;
            _panelClosing = false;
            _panelAlpha = 0f;
            _panelOpenAt = Time.unscaledTime;
            // Computed now so the first Update after opening can hit-test clicks before DrawPanel
            // refreshes it.
            _panelRect = ComputePanelRect();
            // The game's EventSystem is switched off so clicks on the panel do not also reach the
            // level grid underneath.
            DisableEventSystem();
            LogInfo("打开回放面板: " + displayName + " 索引=" + idx + " key=" + _panelKey + " 记录数=" + _panelEntries.Count);
        }

        /// <summary>
        /// Raycasts the UI at the cursor and, for each hit in raycast order, checks the hit object
        /// and up to 11 of its ancestors; the first transform that TryResolveComponents recognises
        /// wins. A click on a child label or icon therefore resolves to its cell.
        /// </summary>
        private ResolvedCell ResolveCellUnderCursor()
        {
            EventSystem es = EventSystem.current;
            if (es == null) return null;
            PointerEventData ev = new PointerEventData(es);
            ev.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            es.RaycastAll(ev, results);

            for (int i = 0; i < results.Count; i++)
            {
                GameObject go = results[i].gameObject;
                Transform cur = go.transform;
                for (int depth = 0; cur != null && depth < 12; depth++, cur = cur.parent)
                {
                    ResolvedCell found = TryResolveComponents(cur.gameObject);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries recognisers in a fixed order and returns the first match: selected campaign cell
        /// (the only one that supplies an index), battle creator asset cell, the battle button read
        /// by reflection, creator level cell, and finally any component holding a level asset. Each
        /// recogniser has its own try so a throwing component just moves on to the next. Every
        /// recogniser but the first skips placeholder levels found by IsShellLevel.
        /// </summary>
        private ResolvedCell TryResolveComponents(GameObject go)
        {
            if (go == null) return null;
            // 编辑器的拖拽备选格不读回放存档
            if (IsCreatorDragCell(go)) return null;

            CampaignSelectedCellUI selected;
            try
            {
                selected = go.GetComponent<CampaignSelectedCellUI>();
                if (selected != null && selected.CampaignLevelReference != null)
                {
                    return new ResolvedCell { GO = go, Level = selected.CampaignLevelReference, Index = selected.CampaignIndex, Source = "CampaignSelectedCellUI" };
                }
            }
            catch { }

            BattleCreatorAssetUICellBase baseCell;
            string baseName;
            try
            {
                baseCell = go.GetComponent<BattleCreatorAssetUICellBase>();
                if (baseCell != null && baseCell.LevelAsset != null && !IsShellLevel(baseCell.LevelAsset))
                {
                    baseName = null;
                    try { baseName = baseCell.ContentName; } catch { }
                    return new ResolvedCell { GO = go, Level = baseCell.LevelAsset, Source = "BattleCreatorAssetUICell", CardName = baseName };
                }
            }
            catch { }

            try
            {
                // The battle button is matched by type name and its fields are read by reflection,
                // since its type is only found at runtime.
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    Type type = c.GetType();
                    if (type.Name != "CustomContentBattleButton") continue;
                    FieldInfo battleField = type.GetField("battle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    TABSCampaignLevelAsset lvl = battleField != null ? battleField.GetValue(c) as TABSCampaignLevelAsset : null;
                    if (lvl == null || IsShellLevel(lvl)) continue;
                    string nameText = null;
                    try
                    {
                        FieldInfo nameField = type.GetField("BattleNameText", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // The card's displayed title comes from its text component when present;
                        // otherwise CardName stays null and TryOpenPanel falls back to the level's
                        // name.
                        if (nameField != null) { var tmp = nameField.GetValue(c) as TMPro.TMP_Text; if (tmp != null) nameText = tmp.text; }
                    }
                    catch { }
                    return new ResolvedCell { GO = go, Level = lvl, Source = "CustomContentBattleButton", CardName = nameText };
                }
            }
            catch { }

            try
            {
                CampaignCreatorLevelCellUI cellUI = go.GetComponent<CampaignCreatorLevelCellUI>();
                if (cellUI != null && cellUI.CampaignLevel != null && !IsShellLevel(cellUI.CampaignLevel))
                {
                    string n = null;
                    try { n = cellUI.LevelName; } catch { }
                    return new ResolvedCell { GO = go, Level = cellUI.CampaignLevel, Source = "CampaignCreatorLevelCellUI", CardName = n };
                }
            }
            catch { }

            try
            {
                // Generic fallback: any component exposing a level asset counts, and Source
                // records its type name with a "(reflect)" suffix for the log.
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    TABSCampaignLevelAsset lvl = ReflectLevelAsset(c);
                    if (lvl != null && !IsShellLevel(lvl))
                    {
                        return new ResolvedCell { GO = go, Level = lvl, Source = c.GetType().Name + "(reflect)" };
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the first non-null value among the component's instance properties whose type is
        /// exactly the level asset type, then among such fields; members typed as a subclass are
        /// not matched because the test is type equality. Null when nothing matches or reflection
        /// throws.
        /// </summary>
        private static TABSCampaignLevelAsset ReflectLevelAsset(Component comp)
        {
            try
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                Type t = typeof(TABSCampaignLevelAsset);
                Type ct = comp.GetType();
                PropertyInfo[] props = ct.GetProperties(flags);
                for (int i = 0; i < props.Length; i++)
                {
                    if (props[i].PropertyType != t) continue;
                    object v = props[i].GetValue(comp, null);
                    TABSCampaignLevelAsset lvl = v as TABSCampaignLevelAsset;
                    if (lvl != null) return lvl;
                }
                FieldInfo[] fields = ct.GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType != t) continue;
                    object v = fields[i].GetValue(comp);
                    TABSCampaignLevelAsset lvl = v as TABSCampaignLevelAsset;
                    if (lvl != null) return lvl;
                }
            }
            catch { }
            return null;
        }

        // 壳占位：真实关卡才有名字/路径。
        private static bool IsShellLevel(TABSCampaignLevelAsset level)
        {
            // Null counts as a shell; otherwise a level is a shell only when it has neither a
            // database entity nor a file path. If reading either throws, the level is treated as
            // real.
            if (level == null) return true;
            try
            {
                DatabaseEntity e = level.Entity;
                string path = level.FilePath;
                return e == null && string.IsNullOrEmpty(path);
            }
            catch { return false; }
        }

        // 编辑器拖拽备选格(TFBGames.CampaignCreatorBattleCell)上的组件: 命中就不读回放存档, 不弹回放面板
        private static bool IsCreatorDragCell(GameObject go)
        {
            if (go == null) return false;
            try
            {
                Component[] comps = go.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    // Matched by full type name, so that type need not be referenced when
                    // compiling.
                    string fullName = c.GetType().FullName;
                    if (fullName == "TFBGames.CampaignCreatorBattleCell") return true;
                }
            }
            catch { }
            return false;
        }

        private void LogNoCellDiagnostic()
        {
            try
            {
                EventSystem es = EventSystem.current;
                if (es == null) return;
                PointerEventData ev = new PointerEventData(es);
                ev.position = Input.mousePosition;
                List<RaycastResult> results = new List<RaycastResult>();
                es.RaycastAll(ev, results);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // names is incremented once per transform visited, not per component, so the log
                // covers at most three transforms across all hits.
                int names = 0;
                for (int i = 0; i < results.Count && names < 3; i++)
                {
                    Transform cur = results[i].gameObject.transform;
                    for (int depth = 0; cur != null && depth < 12 && names < 3; cur = cur.parent, depth++, names++)
                    {
                        Component[] comps = cur.GetComponents<Component>();
                        for (int c = 0; c < comps.Length; c++)
                        {
                            if (comps[c] == null) continue;
                            sb.Append(comps[c].GetType().Name).Append(",");
                        }
                        sb.Append(" | ");
                    }
                }
                LogInfo("右击未识别到关卡格. 路径组件: " + sb.ToString());
            }
            catch { }
        }

        private static string DiagLevelInfo(TABSCampaignLevelAsset level)
        {
            if (level == null) return "";
            string entityName = null, file = null;
            int modId = 0;
            bool custom = false, modio = false, local = false;
            // Each property read is wrapped on its own, so one throwing getter leaves its value at
            // the default without hiding the others.
            try { DatabaseEntity e = level.Entity; if (e != null) entityName = e.Name; } catch { }
            try { file = level.FilePath; } catch { }
            try { modId = level.ModID; } catch { }
            try { custom = level.IsCustomCampaignLevel; } catch { }
            try { modio = level.IsModIOLevel; } catch { }
            try { local = level.LocalClientOwnedCustomContent; } catch { }
            return " Entity=" + entityName + " File=" + file + " ModID=" + modId + " custom=" + custom + " modio=" + modio + " local=" + local;
        }

        private void DisableEventSystem()
        {
            // Returns early when already disabled, so a second call cannot record "disabled" as
            // the state to restore.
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
            catch (Exception e) { LogError("禁用 EventSystem 失败: " + e.Message); }
        }

        private void RestoreEventSystem()
        {
            if (!_esDisabled) return;
            // Cleared first, so even if re-enabling throws, later calls return early instead of
            // trying again.
            _esDisabled = false;
            try
            {
                if (_esRef != null) _esRef.enabled = _esPreviousState;
            }
            catch (Exception e) { LogError("恢复 EventSystem 失败: " + e.Message); }
            _esRef = null;
        }

        private void ClosePanel()
        {
            if (!_panelOpen) return;
            if (_panelClosing) return;
            // Starts the fade-out only; Update finishes it through ClosePanelComplete. Delete
            // confirmation and renaming are dropped at once so no dialog shows during the fade.
            _panelAlpha = Mathf.Clamp01(_panelAlpha);
            _panelClosing = true;
            _confirmDelete = -1;
            CancelRename();
        }

        private void ClosePanelComplete()
        {
            // Full teardown: drops the entry list and tooltip state and gives input back to the
            // game UI.
            _panelOpen = false;
            _panelClosing = false;
            _panelAlpha = 0f;
            _confirmDelete = -1;
            CancelRename();
            _panelEntries = new List<ReplayEntryData>();
            _missingCache.Clear();
            _hoverBadgeIndex = -1;
            _hoverAlpha = 0f;
            _tipEntry = null;
            _tipMiss = null;
            _tipRect = Rect.zero;
            RestoreEventSystem();
        }

        private void ClosePanelNow()
        {
            // Skips the fade; used from the exception handlers in Update and OnGUI.
            _panelClosing = false;
            ClosePanelComplete();
        }

        private void ClosePanelKeepCell()
        {
            // Same teardown as ClosePanelComplete except that _panelEntries is kept; DrawPanel
            // calls it right before LoadReplay, which still reads _panelLevel and _panelCell.
            _panelOpen = false;
            _panelClosing = false;
            _panelAlpha = 0f;
            _confirmDelete = -1;
            CancelRename();
            _missingCache.Clear();
            _hoverBadgeIndex = -1;
            _hoverAlpha = 0f;
            _tipEntry = null;
            _tipMiss = null;
            _tipRect = Rect.zero;
            RestoreEventSystem();
        }

        internal void ScheduleAutoStart()
        {
            // Skipped while the engine's loop counter is above zero and when AutoStartReplay is
            // off; otherwise the first attempt comes 1 s later on scaled time and attempts stop
            // after 40 s.
            bool loopActive = false;
            try { loopActive = ReplayEngine._loopCount > 0; } catch { }
            if (loopActive) return;
            if (_cfgAutoStart == null || !_cfgAutoStart.Value) return;
            _autoStartAt = Time.time + 1.0f;
            _autoStartDeadline = Time.time + 40f;
        }

        private void TickSelfTest()
        {
            if (_cfgSelfTest == null || !_cfgSelfTest.Value) return;
            float now = Time.unscaledTime;

            // Delayed check of a grid opened in stage 2 or 3: counts level cells and probes input,
            // repairs the click path, then probes again. After the stage-2 probe it schedules
            // stage 3 1.5 s later; after the stage-3 probe _selfTestDone stays true and the test
            // ends.
            if (_selfTestVerifyAt > 0f && now >= _selfTestVerifyAt)
            {
                _selfTestVerifyAt = 0f;
                LogInfo("自检[4]: 关卡格子数=" + ReplayEngine.CountActiveLevelCells());
                LogInfo("自检[4]: " + ReplayEngine.SelfTestInputProbe());
                // 先做一次主动修复, 再探测一次, 对比"修复前/修复后"能不能点击.
                ReplayEngine.RepairClickChannel();
                LogInfo("自检[4b]: " + ReplayEngine.SelfTestInputProbe());
                if (_selfTestStage == 2)
                {
                    _selfTestStage = 3;
                    _selfTestAt = now + 1.5f;
                    _selfTestDone = false;
                }
            }

            if (_selfTestDone) return;
            // The first stage waits 5 s after the first tick; while not in the main menu or during
            // a load it retries every 2 s.
            if (_selfTestAt <= 0f) _selfTestAt = now + 5f;
            if (now < _selfTestAt) return;

            bool isMenu = false, loading = false;
            try { isMenu = TABSSceneManager.IsInMainMenuScene(); } catch { }
            try { loading = TABSSceneManager.IsLoading; } catch { }
            if (!isMenu || loading)
            {
                _selfTestAt = now + 2f;
                return;
            }

            switch (_selfTestStage)
            {
                // Stops when no level-selection component exists; with no campaign available it
                // opens the campaign list and moves to stage 1, otherwise it goes to stage 2 on
                // the next tick.
                case 0:
                {
                    Component sel = ReplayEngine.TestFindLevelSelection();
                    TABSCampaignAsset camp0 = ReplayEngine.PickAnyCampaignForTest();
                    LogInfo("自检[1]: 关卡网格组件=" + (sel == null ? "无" : "有(激活=" + sel.gameObject.activeInHierarchy + ")") + " 战役=" + (camp0 == null ? "无" : camp0.name) + " 战役格子=" + ReplayEngine.CountActiveLevelCells());
                    if (sel == null) { _selfTestDone = true; return; }
                    if (camp0 == null)
                    {
                        // 还挑不到战役时先打开战役列表页, 下一轮再挑战役打开关卡网格.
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
                // Stage 1 ends the test if a campaign still cannot be picked.
                case 1:
                {
                    TABSCampaignAsset camp = ReplayEngine.PickAnyCampaignForTest();
                    LogInfo("自检[2]: 战役=" + (camp == null ? "无" : camp.name));
                    if (camp == null) { _selfTestDone = true; return; }
                    _selfTestStage = 2;
                    _selfTestAt = now;
                    break;
                }
                // Stage 2 opens the level page through the normal return path, marks itself done
                // and lets the check above run 1.8 s later.
                case 2:
                {
                    TABSCampaignAsset camp = ReplayEngine.PickAnyCampaignForTest();
                    if (camp == null) { _selfTestDone = true; return; }
                    bool okStart = ReplayEngine.SelfTestOpenLevelPage(camp);
                    LogInfo("自检[3]: 走正式返回流程(状态机切页+灌战役)=" + okStart + " 战役=" + camp.name + ", 1.8 秒后统计关卡格子并打射线");
                    _selfTestDone = true;
                    _selfTestVerifyAt = now + 1.8f;
                    break;
                }
                // Stage 3 opens the grid for a campaign directly, without a campaign cell, and is
                // checked 1.8 s later.
                case 3:
                {
                    TABSCampaignAsset camp = ReplayEngine.PickAnyCampaignForTest();
                    if (camp == null) { _selfTestDone = true; return; }
                    bool okGrid = ReplayEngine.TestOpenGridWithoutCell(camp);
                    LogInfo("自检[5]: 不用战役格子, 直接指定战役打开关卡网格=" + okGrid + ", 1.8 秒后统计关卡格子");
                    _selfTestDone = true;
                    _selfTestVerifyAt = now + 1.8f;
                    break;
                }
            }
        }

        private void TickAutoStart()
        {
            // Polls every 0.5 s until both teams have units and no placement routine is running,
            // then tries to start once; the deadline is cleared before starting, so a failed start
            // is not retried.
            if (_autoStartDeadline <= 0f) return;
            if (Time.time > _autoStartDeadline) { _autoStartDeadline = 0f; return; }
            if (Time.time < _autoStartAt) return;
            if (TABSSceneManager.IsLoading)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }
            BaseGameMode gm = ReplayRuntime.GetCurrentGameMode();
            if (gm == null)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }
            // notReady postpones the start: a placement routine is still running, there are no
            // layouts, either team is empty, or reading them threw.
            bool notReady = false;
            try
            {
                if (gm.Brush != null && gm.Brush.IsRunningPlacementRoutine) notReady = true;
                TeamLayouts tl = gm.TeamLayouts;
                if (tl == null || !tl.TeamLayoutHasUnits(Team.Red) || !tl.TeamLayoutHasUnits(Team.Blue)) notReady = true;
            }
            catch { notReady = true; }
            if (notReady)
            {
                _autoStartAt = Time.time + 0.5f;
                return;
            }
            _autoStartDeadline = 0f;
            try
            {
                // CanStartGame is non-public, so it is called by reflection; if the method is not
                // found the start goes ahead, and a non-bool result counts as false.
                MethodInfo can = typeof(BaseGameMode).GetMethod("CanStartGame",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                bool ok = true;
                if (can != null)
                {
                    object res = can.Invoke(gm, null);
                    ok = res is bool && (bool)res;
                }
                if (ok)
                {
                    gm.StartGame();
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

        internal void ShowToast(string text)
        {
            // A new toast replaces the current one and restarts its 3.5 s lifetime.
            _toastText = text;
            _toastShownAt = Time.unscaledTime;
            _toastUntil = Time.unscaledTime + 3.5f;
        }

        void OnGUI()
        {
            if (_cfgEnabled != null && !_cfgEnabled.Value) return;
            try
            {
                // Later draws appear above earlier ones, so the order is toast, HUD, ask card,
                // then panel. The cursor is freed here as well because OnGUI runs for every GUI
                // event.
                if (_askOpen) RefreshCursorForAsk();
                if (Time.unscaledTime < _toastUntil && !string.IsNullOrEmpty(_toastText)) DrawToast();
                DrawReplayHud();
                if (_askOpen) { DrawAsk(); }
                if (_panelOpen) DrawPanel();
            }
            catch (Exception e)
            {
                LogError("OnGUI 异常: " + e.Message);
                // Any drawing exception tears down both the panel and an open ask card so input is
                // not left blocked.
                try { ClosePanelNow(); } catch { }
                try { if (_askOpen) ForceCloseAsk(); } catch { }
            }
        }

        private void ForceCloseAsk()
        {
            // Skips the answer and slide-out and goes straight to FinishAsk, which still restores
            // camera, Esc menu, cursor and EventSystem.
            if (!_askOpen) return;
            LogWarning("询问提示: 强制收起(异常保底)");
            FinishAsk();
        }

        private void EnsureResources()
        {
            // Rebuilds everything whenever the white texture or the row style is missing, not only
            // on first use.
            if (_stylesReady && _texWhite != null && _styleRow != null) return;
            try
            {
                _texWhite = new Texture2D(1, 1);
                _texWhite.SetPixel(0, 0, Color.white);
                _texWhite.Apply();
                // DontSave keeps the texture out of scene saving and asset unloading.
                _texWhite.hideFlags = HideFlags.DontSave;

                // Font families are tried in order at size 16 so Chinese labels render; when
                // creation throws or returns null, the default skin font is used.
                string[] cjkFamilies = new string[]
                {
                    "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "SimSun", "Arial Unicode MS", "Segoe UI"
                };
                try { _uiFont = Font.CreateDynamicFontFromOSFont(cjkFamilies, 16); }
                catch (Exception e) { LogWarning("创建中文字体失败: " + e.Message); }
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

                // Invisible style for GUI.Button hit areas laid over hand-drawn fills and labels,
                // so buttons keep a custom look but still take clicks.
                _styleInvisible = new GUIStyle();
                _styleInvisible.normal.background = null;
                _styleInvisible.hover.background = null;
                _styleInvisible.active.background = null;
                _styleInvisible.focused.background = null;
                _styleInvisible.font = _uiFont;

                try
                {
                    // Copied from the skin's text field to keep its editing look; set to null on
                    // failure, and DrawRenameDialog then uses the skin style directly.
                    _styleInput = new GUIStyle(GUI.skin.textField);
                    _styleInput.font = _uiFont;
                    _styleInput.fontSize = 16;
                    _styleInput.alignment = TextAnchor.MiddleLeft;
                    _styleInput.padding = new RectOffset(8, 8, 4, 4);
                }
                catch { _styleInput = null; }

                _stylesReady = true;
            }
            catch (Exception e)
            {
                LogError("GUI 初始化失败: " + e.Message);
            }
        }

        private GUIStyle NewStyle(int size, Color color, TextAnchor anchor, FontStyle fontStyle)
        {
            // Each style uses the shared font, no wrapping, clipping and 6 px side padding;
            // callers change wrapping or clipping afterwards when needed.
            GUIStyle style = new GUIStyle();
            style.font = _uiFont;
            style.fontSize = size;
            style.alignment = anchor;
            style.fontStyle = fontStyle;
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.wordWrap = false;
            style.clipping = TextClipping.Clip;
            style.padding = new RectOffset(6, 6, 0, 0);
            return style;
        }

        private void BeginFade(float alpha)
        {
            // Fades labels through GUI.color and rectangles through _guiAlpha, which Fill applies
            // itself; must be paired with EndFade, which restores the saved color.
            _guiAlpha = Mathf.Clamp01(alpha);
            _guiColorSaved = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _guiAlpha);
        }

        private void EndFade()
        {
            GUI.color = _guiColorSaved;
            _guiAlpha = 1f;
        }

        private void Fill(Rect rect, Color color)
        {
            // Tints the shared white texture with the color's own alpha times _guiAlpha, e.g.
            // ColPanel's 0.97 at fade 0.5 draws at 0.485. GUI.color is put back afterwards so the
            // next label keeps the fade color.
            if (_texWhite == null) return;
            Color prev = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, color.a * _guiAlpha);
            GUI.DrawTexture(rect, _texWhite);
            GUI.color = prev;
        }

        private void DrawBorder(Rect r)
        {
            // Four 1 px strips along the inside edges of r.
            Fill(new Rect(r.x, r.y, r.width, 1f), ColBorder);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), ColBorder);
            Fill(new Rect(r.x, r.y, 1f, r.height), ColBorder);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), ColBorder);
        }

        private void DrawToast()
        {
            EnsureResources();
            // Alpha is the smaller of the fade-in and fade-out ramps: with 0.225 s left,
            // 0.225/0.45 gives 0.5 even though the fade-in has reached 1.
            float age = Time.unscaledTime - _toastShownAt;
            float remain = _toastUntil - Time.unscaledTime;
            float alpha = Mathf.Min(1f, age / ToastFadeInTime);
            if (remain < ToastFadeOutTime) alpha = Mathf.Min(alpha, remain / ToastFadeOutTime);
            alpha = Mathf.Clamp01(alpha);
            if (alpha <= 0f) return;

            BeginFade(alpha);
            float width = 420f;
            float height = 40f;
            // A 420×40 box centred horizontally, 24 px below the top edge.
            Rect r = new Rect((Screen.width - width) * 0.5f, 24f, width, height);
            Fill(r, new Color(0.09f, 0.10f, 0.12f, 0.95f));
            DrawBorder(r);
            GUI.Label(r, _toastText, _styleToast);
            EndFade();
        }

        private void TickReplayHud()
        {
            bool armed = false;
            try { armed = ReplayEngine.HudArmed; } catch { }
            // When the engine's HUD is not armed the HUD disappears at once, without a fade.
            if (!armed)
            {
                _hudAlpha = 0f;
                return;
            }

            bool show = false;
            try { show = ReplayEngine.ReplayHudShouldShow(); } catch { }
            float dt = Time.unscaledDeltaTime;
            // Falls back to a 0.016 s step when the unscaled delta is zero, so the fade still
            // moves.
            if (dt <= 0f) dt = 0.016f;
            if (show)
            {
                _hudAlpha = Mathf.Clamp01(_hudAlpha + dt / HudFadeInTime);
                return;
            }
            _hudAlpha = Mathf.Clamp01(_hudAlpha - dt / HudFadeOutTime);
        }

        private void DrawReplayHud()
        {
            float alpha = Mathf.Clamp01(_hudAlpha);
            if (alpha <= 0.002f) return;

            EnsureResources();
            if (_styleHudTitle == null || _styleHudSub == null) return;

            string name = ReplayEngine._hudName;
            // Missing names fall back to a numbered label using the HUD sequence number; a loop
            // count above 1 appends the run number, and the edit flag picks the mode suffix.
            if (string.IsNullOrEmpty(name)) name = Lang.T("录像 #", "Replay #") + ReplayEngine._hudSeq;
            string title = Lang.T("回放中 · #", "Replaying · #") + ReplayEngine._hudSeq + " " + name;
            string level = ReplayEngine._hudLevelName;
            if (string.IsNullOrEmpty(level)) level = Lang.T("当前关卡", "Current level");
            if (ReplayEngine._loopCount > 1) level += Lang.T(" · 第 ", " · Run ") + ReplayEngine._loopCount + Lang.T(" 遍", "");
            level += ReplayEngine._hudEdit ? Lang.T(" · 修改模式(可改阵)", " · Edit mode (adjustable)")
                                           : Lang.T(" · 阵型已锁定", " · Formation locked");

            float titleW = _styleHudTitle.CalcSize(new GUIContent(title)).x;
            float levelW = _styleHudSub.CalcSize(new GUIContent(level)).x;
            // Fits the longer line plus 88 px, at least 400 px and at most 62% of the screen
            // width; on a 1920 px screen the upper limit is 1190.4 px. The box sits 22 px in from
            // the bottom-left corner.
            float width = Mathf.Clamp(Mathf.Max(titleW, levelW) + 88f, 400f, Mathf.Max(400f, Screen.width * 0.62f));
            float height = 92f;
            Rect r = new Rect(22f, Screen.height - height - 22f, width, height);

            // GUI.depth and the fade are put back in finally, even if drawing throws.
            GUI.depth = 20;
            BeginFade(alpha);
            try
            {
                // An offset translucent rectangle drawn first gives a drop shadow, then the panel,
                // border, a left accent bar and a small square marker.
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

        // 通关成功 -> 询问要不要保存
        internal void AskSaveNewReplay(string key, ReplayEntryData entry)
        {
            if (entry == null) return;
            // The count of stored entries is read only for the card text; a failing read shows 0.
            int existing = 0;
            try { existing = ReplayStore.GetEntries(key).Count; } catch { }
            OpenAsk(AskSaveNew, key, 0, entry,
                Lang.T("保存这次通关？", "Save this clear?"),
                Lang.T("已有 ", "") + existing + Lang.T(" 条 · 我方 ", " existing · Red ") + entry.unitCountTeam0 + Lang.T(" 敌方 ", " · Blue ") + entry.unitCountTeam1,
                Lang.T("保存这次", "Save"), Lang.T("不保存", "Discard"));
        }

        // 修改模式通关 -> 询问要不要覆盖原录像
        internal void AskOverwriteReplay(string key, int seq, ReplayEntryData entry)
        {
            if (entry == null) return;
            // The stored name for seq, when found, goes into the title. Of the three buttons, yes
            // overwrites, no discards and the third saves as new, as handled by ApplyAnswer and
            // ApplyAnswerThird.
            string oldName = "";
            try
            {
                ReplayEntryData oldEntry = ReplayStore.FindEntry(key, seq);
                if (oldEntry != null) oldName = oldEntry.name;
            }
            catch { }
            OpenAsk(AskEditResult, key, seq, entry,
                string.IsNullOrEmpty(oldName) ? Lang.T("修改完成 · 这次的录像怎么处理？", "Edit done · what to do with this replay?")
                                              : Lang.T("修改完成「", "Edit done on \"") + oldName + Lang.T("」怎么处理？", "\" — what now?"),
                Lang.T("新阵型 我方 ", "New formation Red ") + entry.unitCountTeam0 + Lang.T(" 敌方 ", " · Blue ") + entry.unitCountTeam1 + Lang.T(" · 按钮从左到右: 不保存 / 覆盖原录像 / 另存为新记录(默认名+新序号)", " · Buttons left to right: Discard / Overwrite / Save as new (default name + new number)"),
                Lang.T("覆盖原录像", "Overwrite"), Lang.T("不保存", "Discard"), Lang.T("另存为新记录", "Save as new"));
        }

        private void OpenAsk(int kind, string key, int seq, ReplayEntryData entry, string title, string text, string yes, string no)
        {
            // Two-button form: a null third label leaves _askHasThird false.
            OpenAsk(kind, key, seq, entry, title, text, yes, no, null);
        }

        private void OpenAsk(int kind, string key, int seq, ReplayEntryData entry, string title, string text, string yes, string no, string third)
        {
            if (_askOpen) return; // 上一张还没收完, 这次不叠加
            _askKind = kind;
            _askKey = key;
            _askSeq = seq;
            _askEntry = entry;
            _askTitle = title;
            _askText = text;
            _askYesLabel = yes;
            _askNoLabel = no;
            _askThirdLabel = third == null ? "" : third;
            _askHasThird = _askThirdLabel.Length > 0; // 第三个按钮可选, 没有就保持只有"是/否"两个按钮
            _askOpen = true;
            _askClosing = false;
            _askAnswered = false;
            _askSlide = 0f;
            _askOpenAt = Time.unscaledTime;
            // The auto-answer deadline and TickAsk's 30 s limit both count from _askOpenAt in
            // unscaled time, so they keep running while the game is paused or slowed.
            _askDeadline = Time.unscaledTime + AskTimeoutSeconds;
            // Input setup order: game UI off, camera look and Esc menu locked, cursor freed;
            // FinishAsk undoes each of them.
            try { DisableEventSystem(); } catch { }
            LockCamera();
            LockEscapeMenu();
            ShowCursorForAsk();
            // First lock refresh 0.2 s after opening, then every 0.25 s from TickAsk.
            _lockRefreshAt = Time.unscaledTime + 0.2f;
            LogInfo("询问提示: " + title);
        }

        private void ShowCursorForAsk()
        {
            // Only the first call saves the previous cursor state; later calls while it is saved
            // just free the cursor again, so the state before the first card is what gets
            // restored.
            if (_cursorSaved) { RefreshCursorForAsk(); return; }
            try
            {
                _cursorPrevVisible = Cursor.visible;
                _cursorPrevLock = Cursor.lockState;
                _cursorSaved = true;
                RefreshCursorForAsk();
                SyncGameCursor(true);
                LogInfo("询问提示: 已放出鼠标 (原本 visible=" + _cursorPrevVisible + " lock=" + _cursorPrevLock + ")");
            }
            catch (Exception e) { LogWarning("放出鼠标失败: " + e.Message); }
        }

        private void SyncGameCursor(bool show)
        {
            try
            {
                // The game's cursor controller is looked up once: its type by full name in the
                // game assembly, its setter, two state fields and the first instance found. If the
                // instance or setter is missing, the method does nothing.
                if (!_cursorCtlLookupDone)
                {
                    _cursorCtlLookupDone = true;
                    Assembly asm = typeof(MainMenuStateHandler).Assembly;
                    Type controller = asm.GetType("TFBGames.CursorVisibilityController", false, false);
                    if (controller != null)
                    {
                        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Default;
                        _cursorCtlApply = controller.GetMethod("SetLockStateAndVisibility", flags);
                        _cursorCtlLockField = controller.GetField("m_lockState", flags);
                        _cursorCtlVisibleField = controller.GetField("m_visible", flags);
                        UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(controller);
                        if (found != null && found.Length > 0)
                        {
                            _cursorCtl = found[0] as Behaviour;
                        }
                    }
                }
                if (_cursorCtl == null || _cursorCtlApply == null) return;
                if (show)
                {
                    // The controller's previous lock and visibility are captured only on the first
                    // show; a failed read leaves the lock at -1 and visibility false.
                    if (!_cursorCtlSaved)
                    {
                        _cursorCtlSaved = true;
                        _cursorCtlPrevLock = -1;
                        _cursorCtlPrevVisible = false;
                        try
                        {
                            if (_cursorCtlLockField != null) _cursorCtlPrevLock = (int)_cursorCtlLockField.GetValue(_cursorCtl);
                        }
                        catch { }
                        try
                        {
                            if (_cursorCtlVisibleField != null) _cursorCtlPrevVisible = (bool)_cursorCtlVisibleField.GetValue(_cursorCtl);
                        }
                        catch { }
                    }
                    // Goes through the controller's own setter so the game's cursor bookkeeping
                    // agrees with the free cursor set on Unity's Cursor.
                    _cursorCtlApply.Invoke(_cursorCtl, new object[] { CursorLockMode.None, true });
                }
                else if (_cursorCtlSaved)
                {
                    _cursorCtlSaved = false;
                    // Restores the saved pair once, turning an unread lock state (-1) into
                    // CursorLockMode.Locked.
                    _cursorCtlApply.Invoke(_cursorCtl, new object[] { _cursorCtlPrevLock < 0 ? CursorLockMode.Locked : (CursorLockMode)_cursorCtlPrevLock, _cursorCtlPrevVisible });
                }
            }
            catch (Exception e) { LogWarning("同步游戏光标状态失败: " + e.Message); }
        }

        private void RefreshCursorForAsk()
        {
            try
            {
                // Writes only when the state differs.
                if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
                if (!Cursor.visible) Cursor.visible = true;
            }
            catch { }
        }

        private void RestoreCursorAfterAsk()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                // Controller first, then Unity's Cursor, so the saved Cursor values are the last
                // ones written.
                SyncGameCursor(false);
                Cursor.lockState = _cursorPrevLock;
                Cursor.visible = _cursorPrevVisible;
                LogInfo("询问提示: 鼠标状态已还原");
            }
            catch (Exception e) { LogWarning("还原鼠标状态失败: " + e.Message); }
        }

        private void TickAsk()
        {
            if (!_askOpen) return;
            float now = Time.unscaledTime;
            // Each tick frees the cursor, then runs the 30 s safety close, the periodic lock
            // refresh, the slide-out or slide-in step and the auto-answer, in that order.
            RefreshCursorForAsk();

            // 保险: 询问卡打开整整 30 秒还没收起, 强制恢复
            if (!_askClosing && now > _askOpenAt + 30f)
            {
                ForceCloseAsk();
                return;
            }

            // 定时重申视角和 Esc 菜单的锁定
            if (now >= _lockRefreshAt)
            {
                // The quiet refresh also locks camera look components created after the card
                // opened; Esc components are searched again only when none were found so far.
                _lockRefreshAt = now + 0.25f;
                RefreshCameraLock(false);
                if (_disabledEscapes.Count == 0) LockEscapeMenu();
            }

            if (_askClosing)
            {
                // Slide-out: t runs from 0 to 1 over 0.16 s while the slide value runs from 1 to
                // 0, and FinishAsk fires once t reaches 1.
                float t = (now - _askCloseAt) / AskSlideOutTime;
                _askSlide = Mathf.Clamp01(1f - t);
                if (t >= 1f) FinishAsk();
                return;
            }

            _askSlide = Mathf.Clamp01((now - _askOpenAt) / AskSlideInTime);
            // After 8 s without a click the card answers "no": a save card discards the clear and
            // an edit card restores the original formation.
            if (!_askAnswered && now >= _askDeadline)
            {
                LogInfo("询问提示: 没有点击, 自动按「不保存」处理");
                AnswerAsk(false);
            }
        }

        private void AnswerAsk(bool yes)
        {
            // Applies the answer only once; an exception in ApplyAnswer is logged and the card
            // still slides out.
            if (!_askOpen || _askAnswered) return;
            _askAnswered = true;
            try { ApplyAnswer(yes); }
            catch (Exception e) { LogError("询问提示处理失败: " + e); }
            _askClosing = true;
            _askCloseAt = Time.unscaledTime;
        }

        // 修改完成卡上可选的第三个按钮: "另存为新记录"。把修改后的新阵型作为一条独立的新记录存进去, 不动原录像。
        private void AnswerAskThird()
        {
            // Same guard and slide-out as AnswerAsk, with ApplyAnswerThird as the handler.
            if (!_askOpen || _askAnswered) return;
            _askAnswered = true;
            try { ApplyAnswerThird(); }
            catch (Exception e) { LogError("询问提示处理失败(另存为新记录): " + e); }
            _askClosing = true;
            _askCloseAt = Time.unscaledTime;
        }

        private void FinishAsk()
        {
            // kind is read before the reset, because the campaign flow resumes only after a
            // save-new card.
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
            // The EventSystem stays off while the panel is still open, since the panel needs it
            // disabled too.
            try { if (!_panelOpen) RestoreEventSystem(); } catch { }
            try { if (kind == AskSaveNew) ReplayEngine.ResumeCampaignFlow(); } catch { }
        }

        private void ApplyAnswer(bool yes)
        {
            // Card state is copied to locals; FinishAsk clears the fields only later, after the
            // slide-out.
            int kind = _askKind;
            string key = _askKey;
            int seq = _askSeq;
            ReplayEntryData entry = _askEntry;

            // 修改完成的覆盖卡不清修改标志
            if (kind != AskOverwrite && kind != AskEditResult)
            {
                try { ReplayEngine.ClearEditMode(); } catch { }
            }

            // Edit mode is cleared for a save-new card before this check, so it is cleared even
            // when entry is null.
            if (entry == null) return;

            if (kind == AskSaveNew)
            {
                if (!yes)
                {
                    LogInfo("玩家选择不保存: 这次通关不记录");
                    ShowToast(Lang.T("这次通关没有保存", "This clear was not saved"));
                    return;
                }
                // The returned value is used as the current entry count, shown like "3/10" against
                // the configured limit.
                int total = ReplayStore.AddEntry(key, entry.levelName, entry);
                LogInfo("已保存回放 #" + entry.seq + " [" + entry.name + "] " + entry.timeText + " (我方=" + entry.unitCountTeam0 + " 敌方=" + entry.unitCountTeam1 + "), 当前共 " + total + " 条");
                ShowToast(Lang.T("已保存回放 · ", "Replay saved · ") + entry.name + " (" + total + "/" + ReplayStore.MaxSlots + ")");
                return;
            }

            if (kind == AskOverwrite || kind == AskEditResult)
            {
                // Discard on an edit card: the loop goes back to the stored original found by seq,
                // or keeps the current formation if that entry is gone, and the next run stays in
                // edit mode on the same seq.
                if (!yes)
                {
                    LogInfo("玩家选择不保存这一次的阵型 #" + seq);
                    // 还原原录像阵型(按 #seq 重新定位)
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
                    try
                    {
                        ReplayEngine._editSeq = seq;
                        ReplayEngine._editKey = key;
                        ReplayEngine._loopNextEditMode = true; // 下一遍继续允许修改同一条录像
                    }
                    catch { }
                    ReplayEngine.KickRestartNow();
                    return;
                }
                // Yes on an edit card replaces the stored entry through DoOverwrite, then the run
                // restarts.
                DoOverwrite(key, seq, entry);
                ReplayEngine.KickRestartNow();
            }
        }

        // 另存为新记录: 和普通"通关后保存"一样追加一条新记录, 原录像保持不动。
        private void ApplyAnswerThird()
        {
            int kind = _askKind;
            string key = _askKey;
            ReplayEntryData entry = _askEntry;
            if (entry == null) return;
            // Only an edit-result card has a third button; for any other kind nothing is saved.
            if (kind != AskEditResult)
            {
                LogWarning("第三个按钮出现在非修改完成的询问卡上, 按不保存处理");
                return;
            }
            int total;
            // A failed append shows a toast and returns without restarting the run or touching
            // edit state.
            try { total = ReplayStore.AddEntry(key, entry.levelName, entry); }
            catch (Exception e) { LogWarning("另存为新记录失败: " + e.Message); ShowToast(Lang.T("另存失败 · 这次的阵型没有保存", "Save-as-new failed · this formation was not saved")); return; }
            // The appended entry becomes the loop entry, so the next run replays it and the HUD
            // shows it.
            try { ReplayEngine._loopEntry = entry; } catch { }
            LogInfo("修改模式: 已另存为新记录 #" + entry.seq + " [" + entry.name + "] (我方=" + entry.unitCountTeam0 + " 敌方=" + entry.unitCountTeam1 + "), 当前共 " + total + " 条");
            ShowToast(Lang.T("已另存为新记录 #", "Saved as new #") + entry.seq + " " + entry.name + " (" + total + "/" + ReplayStore.MaxSlots + ")");
            try { ReplayEngine.SyncHudFromLoopEntry(); } catch { }
            try
            {
                // 下一遍继续修改刚另存的这条新记录
                ReplayEngine._editSeq = ReplayEngine._loopEntry != null ? ReplayEngine._loopEntry.seq : entry.seq;
                ReplayEngine._editKey = key;
                ReplayEngine._loopNextEditMode = true;
            }
            catch { }
            ReplayEngine.KickRestartNow();
        }

        // 修改模式通关后: 用新阵型覆盖同一条原录像(原名+原序号)并替换存档文件.
        private void DoOverwrite(string key, int seq, ReplayEntryData entry)
        {
            bool overwrote = false;
            // A false result or an exception from ReplaceEntry both fall back to appending the
            // entry as a new record.
            try { overwrote = ReplayStore.ReplaceEntry(key, seq, entry); }
            catch (Exception e) { LogWarning("覆盖失败: " + e.Message); }
            // The loop entry switches to the new formation: the stored record when it was overwritten.
            try { ReplayEngine._loopEntry = overwrote ? (ReplayStore.FindEntry(key, seq) ?? entry) : entry; } catch { }
            if (overwrote)
            {
                LogInfo("已用新阵型覆盖录像 #" + seq);
                ShowToast(Lang.T("已覆盖录像 #", "Formation of replay #") + seq + Lang.T(" 的阵型", " overwritten"));
            }
            else
            {
                LogWarning("覆盖录像 #" + seq + " 失败(原条目可能已删除), 改为新建一条");
                int total = ReplayStore.AddEntry(key, entry.levelName, entry);
                ShowToast(Lang.T("原录像不在了 · 已新建一条 ", "Original replay gone · created a new entry ") + entry.name + " (" + total + "/" + ReplayStore.MaxSlots + ")");
                try { ReplayEngine.SyncHudFromLoopEntry(); } catch { }
            }
            try
            {
                // The next run edits the loop entry's seq when one is set, otherwise the seq the
                // card asked about.
                ReplayEngine._editSeq = ReplayEngine._loopEntry != null ? ReplayEngine._loopEntry.seq : seq;
                ReplayEngine._editKey = key;
                ReplayEngine._loopNextEditMode = true; // 下一遍继续允许修改同一条录像
            }
            catch { }
            ReplayEngine.KickRestartNow();
        }

        private void DrawAsk()
        {
            EnsureResources();
            // Card width fits the title and buttons: at least 360 px with three buttons or 300 px
            // with two, plus a 28 px margin, and at most 620 px or the screen width minus 16.
            bool three = _askHasThird && _askThirdLabel.Length > 0;
            float yesW = MeasureText(_styleButton, _askYesLabel) + 20f;
            float noW = MeasureText(_styleButton, _askNoLabel) + 20f;
            float thirdW = three ? MeasureText(_styleButton, _askThirdLabel) + 20f : 0f;
            float buttonsW = three ? thirdW + yesW + noW + 20f : yesW + noW + 20f;
            float width = Mathf.Max(new float[] { three ? 360f : 300f, buttonsW, MeasureText(_styleTitle, _askTitle) }) + 28f;
            width = Mathf.Clamp(width, three ? 360f : 300f, Mathf.Min(620f, Screen.width - 16f));
            // 162 px with three buttons and 126 px with two; the extra height holds the longer
            // edit-card text.
            float height = three ? 162f : 126f;
            float t = Mathf.Clamp01(_askSlide);
            if (t <= 0.002f) return;
            // Cubic ease-out of the slide; the card starts width + 30 px off the right edge and
            // slides in, e.g. at t = 0.5 eased is 0.875 and 12.5% of that distance remains.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float x = Screen.width - width - 18f + (1f - eased) * (width + 30f);
            float y = 18f;

            GUI.depth = -120;
            BeginFade(Mathf.Clamp01(eased));
            try
            {
                Rect r = new Rect(x, y, width, height);
                Fill(new Rect(r.x + 4f, r.y + 5f, r.width, r.height), new Color(0f, 0f, 0f, 0.32f));
                Fill(r, ColPanel);
                DrawBorder(r);
                // The top accent strip is red for edit cards and blue for save cards.
                Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, 3f), _askKind == AskOverwrite || _askKind == AskEditResult ? ColDeleteHover : ColRowHover);

                GUI.Label(new Rect(r.x + 14f, r.y + 9f, r.width - 28f, 26f), _askTitle, _styleTitle);
                GUI.Label(new Rect(r.x + 14f, r.y + 36f, r.width - 28f, three ? 54f : 40f), _askText, _styleRowWrap);

                // The countdown rounds up, so 7.2 s left shows 8, and never drops below 0.
                int remain = Mathf.Max(0, Mathf.CeilToInt(_askDeadline - Time.unscaledTime));
                if (three)
                {
                    GUI.Label(new Rect(r.x + 14f, r.yMax - 66f, r.width - 28f, 18f), remain + Lang.T(" 秒后自动不保存", " s, auto-discard"), _styleHint);
                    // Buttons are placed right to left from the card's right edge with 10 px gaps:
                    // the third button at the edge, yes left of it, no leftmost.
                    float y2 = r.yMax - 38f;
                    float h2 = 26f;
                    // 按钮从左到右: 不保存 | 覆盖原录像 | 另存为新记录
                    Rect rThird = new Rect(r.xMax - 14f - thirdW, y2, thirdW, h2);
                    Rect rYes = new Rect(rThird.x - 10f - yesW, y2, yesW, h2);
                    Rect rNo = new Rect(rYes.x - 10f - noW, y2, noW, h2);
                    // Once answered, buttons are drawn as blank boxes without labels or hit areas,
                    // so clicks during the slide-out do nothing.
                    if (_askAnswered) { Fill(rThird, ColRowEmpty); Fill(rYes, ColRowEmpty); Fill(rNo, ColRowEmpty); }
                    else
                    {
                        bool overThird = rThird.Contains(Event.current.mousePosition);
                        Fill(rThird, overThird ? ColRowHover : ColRowEmpty);
                        GUI.Label(rThird, _askThirdLabel, _styleButton);
                        // Each button is a fill and label with an invisible GUI.Button on top;
                        // returning right after an answer skips the rest of the card in this pass.
                        if (GUI.Button(rThird, GUIContent.none, _styleInvisible)) { LogInfo("询问提示: 点了[另存为新记录]"); AnswerAskThird(); return; }
                        bool overYes = rYes.Contains(Event.current.mousePosition);
                        Fill(rYes, overYes ? ColDeleteHover : ColRowHover);
                        GUI.Label(rYes, _askYesLabel, _styleButton);
                        if (GUI.Button(rYes, GUIContent.none, _styleInvisible)) { LogInfo("询问提示: 点了[" + _askYesLabel + "]"); AnswerAsk(true); return; }
                        bool overNo = rNo.Contains(Event.current.mousePosition);
                        Fill(rNo, overNo ? ColRowHover : ColRowEmpty);
                        GUI.Label(rNo, _askNoLabel, _styleButton);
                        if (GUI.Button(rNo, GUIContent.none, _styleInvisible)) { LogInfo("询问提示: 点了[" + _askNoLabel + "]"); AnswerAsk(false); return; }
                    }
                }
                else
                {
                    // Two-button card: countdown at the bottom-left, yes at the right edge and no
                    // to its left.
                    GUI.Label(new Rect(r.x + 14f, r.yMax - 30f, 140f, 18f), remain + Lang.T(" 秒后自动不保存", " s, auto-discard"), _styleHint);
                    Rect rYes = new Rect(r.xMax - 14f - yesW, r.yMax - 37f, yesW, 26f);
                    Rect rNo = new Rect(rYes.x - 10f - noW, r.yMax - 37f, noW, 26f);
                    if (_askAnswered) { Fill(rYes, ColRowEmpty); Fill(rNo, ColRowEmpty); }
                    else
                    {
                        bool overYes = rYes.Contains(Event.current.mousePosition);
                        bool overNo = rNo.Contains(Event.current.mousePosition);
                        Fill(rYes, overYes ? ColDeleteHover : ColRowHover);
                        GUI.Label(rYes, _askYesLabel, _styleButton);
                        if (GUI.Button(rYes, GUIContent.none, _styleInvisible)) { LogInfo("询问提示: 点了[" + _askYesLabel + "]"); AnswerAsk(true); return; }
                        Fill(rNo, overNo ? ColRowHover : ColRowEmpty);
                        GUI.Label(rNo, _askNoLabel, _styleButton);
                        if (GUI.Button(rNo, GUIContent.none, _styleInvisible)) { LogInfo("询问提示: 点了[" + _askNoLabel + "]"); AnswerAsk(false); return; }
                    }
                }
            }
            finally
            {
                EndFade();
                GUI.depth = 0;
            }
        }

        // =============== 视角 / Esc 菜单锁定 (询问提示打开期间用) ===============

        private void LockCamera()
        {
            // Verbose refresh that logs how many camera look components were locked.
            RefreshCameraLock(true);
        }

        private void RefreshCameraLock(bool verbose)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so look components not yet
                // active are locked too. A component is recorded with its prior input flag only
                // the first time it is seen; later refreshes just switch its input off again.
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
                    // Called on every refresh so input stays off even if game code turns it back
                    // on while the card is open.
                    ml.AlowInput(false);
                }
                if (verbose && _lockedLooks.Count > 0)
                    LogInfo("询问提示: 视角已锁定 (" + _lockedLooks.Count + " 个镜头)");
            }
            catch (Exception e) { if (verbose) LogWarning("锁定视角失败: " + e.Message); }
        }

        // 按几个候选类名查找 Esc 菜单组件, 临时关闭.
        private void LockEscapeMenu()
        {
            try
            {
                // Candidate types are looked up in the game's main assembly; each behaviour found
                // is disabled and its previous enabled flag recorded only once, so repeated calls
                // cannot overwrite the saved state with false.
                Assembly asm = typeof(MainMenuStateHandler).Assembly;
                string[] candidates = new string[] { "Landfall.TABS.EscapeMenuHandler", "EscapeMenuComponent", "TFBGames.EscapeMenuComponent" };
                for (int c = 0; c < candidates.Length; c++)
                {
                    Type t = asm.GetType(candidates[c], false, false);
                    if (t == null) continue;
                    UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll(t);
                    if (found == null) continue;
                    for (int i = 0; i < found.Length; i++)
                    {
                        Behaviour b = found[i] as Behaviour;
                        if (b == null) continue;
                        if (_disabledEscapes.Contains(b)) continue;
                        _disabledEscapes.Add(b);
                        _disabledEscapePrev.Add(b.enabled);
                        b.enabled = false;
                    }
                }
                if (_disabledEscapes.Count > 0)
                    LogInfo("询问提示: 已临时关闭 Esc 菜单 (" + _disabledEscapes.Count + " 个)");
            }
            catch (Exception e) { LogWarning("关闭 Esc 菜单失败: " + e.Message); }
        }

        private void UnlockEscapeMenu()
        {
            if (_disabledEscapes.Count == 0) return;
            // Restores index by index from the parallel list, defaulting to enabled when a saved
            // flag is missing; destroyed behaviours are skipped, and both lists are emptied for
            // the next card.
            for (int i = 0; i < _disabledEscapes.Count; i++)
            {
                Behaviour b = _disabledEscapes[i];
                if (b == null) continue;
                try { b.enabled = i < _disabledEscapePrev.Count ? _disabledEscapePrev[i] : true; }
                catch (Exception e) { LogWarning("恢复 Esc 菜单失败: " + e.Message); }
            }
            _disabledEscapes.Clear();
            _disabledEscapePrev.Clear();
        }

        private void UnlockCamera()
        {
            if (_lockedLooks.Count == 0) return;
            // Same restore pattern as UnlockEscapeMenu, for camera look input.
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

        private bool ReadAllowInput(MouseLook ml)
        {
            // Reads the input flag by reflection; if the field is absent or unreadable the
            // component counts as having had input allowed, so unlocking turns input on.
            try
            {
                if (!_allowInputFieldChecked)
                {
                    _allowInputFieldChecked = true;
                    _allowInputField = typeof(MouseLook).GetField("m_allowInput", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }
                if (_allowInputField != null) return (bool)_allowInputField.GetValue(ml);
            }
            catch { }
            return true;
        }

        private float MeasureText(GUIStyle style, string text)
        {
            // Returns 0 for a missing style or text, so width sums still produce a number before
            // styles exist.
            if (style == null || text == null) return 0f;
            try { return style.CalcSize(new GUIContent(text)).x; }
            catch { return 0f; }
        }

        private float ComputePanelWidth()
        {
            EnsureResources();
            // Measures the same title, hint and row strings DrawPanel draws; if one side's text
            // changes the other must follow, or rows will clip.
            string levelName = (_panelEntries.Count > 0 && !string.IsNullOrEmpty(_panelEntries[0].levelName))
                ? _panelEntries[0].levelName
                : ReplayRuntime.LevelName(_panelLevel, _panelCell);
            string title = Lang.T("关卡回放 v1.0.40 · ", "Replays v1.0.40 · ") + levelName + "    (" + _panelEntries.Count + "/" + ReplayStore.MaxSlots + ")";
            string hintEmpty = Lang.T("这个关卡还没有录像  ——  通关一次后会自动记录第一份阵型     ·     右键/Esc 关闭", "No replays yet — clear the level once to record your first formation     ·     Right-click/Esc to close");
            string hintNormal = Lang.T("左键 = 载入  ·  「修改」= 可改阵容  ·  右键 = 改名  ·  缺兵种的存档已锁定, 悬停查看  ·  右键空白/Esc 关闭", "Left-click = Load  ·  \"Edit\" = adjustable  ·  Right-click = Rename  ·  Missing-unit saves are locked; hover to inspect  ·  Right-click empty/Esc to close");
            string hintNote = Lang.T("条目 = 重摆那次阵型(阵型锁定，只能点开始)；「修改」= 可改阵容，打完会问是否覆盖原录像。", "Entry = replays that formation (locked, only Start). \"Edit\" = adjustable; after winning you'll be asked whether to overwrite.");
            string hintEmptySlot = Lang.T(".  空存档位  ——  通关该关卡后会自动记录一份阵型", ".  Empty slot — a formation is recorded automatically after clearing this level");

            float maxWidth = Mathf.Max(new float[] { MeasureText(_styleTitle, title), MeasureText(_styleHint, hintEmpty), MeasureText(_styleHint, hintNormal), MeasureText(_styleHint, hintNote), MeasureText(_styleRowDim, hintEmptySlot) });
            string editLabel = Lang.T("修改", "Edit");
            string delLabel = Lang.T("删除", "Delete");
            string confirmLabel = Lang.T("确认?", "Sure?");
            // Edit and delete buttons share one width, the widest of their labels plus 22 px;
            // extraBtns reserves both plus the 8 px gap between them.
            float btnW = Mathf.Max(new float[] { MeasureText(_styleButton, editLabel), MeasureText(_styleButton, delLabel), MeasureText(_styleButton, confirmLabel) }) + 22f;
            float extraBtns = btnW * 2f + 8f;
            for (int i = 0; i < _panelEntries.Count; i++)
            {
                ReplayEntryData e = _panelEntries[i];
                string baseName = string.IsNullOrEmpty(e.name) ? (Lang.T("存档 ", "Save ") + (i + 1)) : e.name;
                string row = baseName +
                    "     " + e.timeText + Lang.T("      我方 ", "      Red ") + e.unitCountTeam0 + Lang.T(" · 敌方 ", " · Blue ") + e.unitCountTeam1;
                maxWidth = Mathf.Max(maxWidth, MeasureText(_styleRow, row) + extraBtns);
            }
            // Adds a 28 px margin, then clamps to a 440 px minimum and a maximum of 660 px or the
            // screen width minus 16.
            maxWidth += 28f;
            return Mathf.Clamp(maxWidth, 440f, Mathf.Min(660f, Screen.width - 16f));
        }

        private Rect ComputePanelRect()
        {
            int slots = ReplayStore.MaxSlots;
            float width = ComputePanelWidth();
            float rowH = 40f;
            float topH = 52f;
            float headH = 26f;
            float footH = 46f;
            // Height always reserves every slot, filled or not: with 10 slots it is 52 + 26 +
            // 10×40 + 46 = 524 px.
            float height = topH + headH + slots * rowH + footH;
            // Kept 8 px inside the screen; Max keeps the upper bound at least 8, so a panel larger
            // than the screen is pinned to the top-left margin.
            float x = Mathf.Clamp(_panelX, 8f, Mathf.Max(8f, Screen.width - width - 8f));
            float y = Mathf.Clamp(_panelY, 8f, Mathf.Max(8f, Screen.height - height - 8f));
            return new Rect(x, y, width, height);
        }

        private void DrawPanel()
        {
            EnsureResources();
            int slots = ReplayStore.MaxSlots;
            float rowH = 40f;
            float topH = 52f;
            float headH = 26f;
            float footH = 46f;
            // Recomputed and stored on each draw, so Update's hit tests use the rect that was last
            // drawn.
            Rect panel = ComputePanelRect();
            _panelRect = panel;
            float width = panel.width;

            GUI.depth = -100;
            float a = Mathf.Clamp01(_panelAlpha);
            // Fallback for a draw before Update has advanced the fade: alpha is derived from the
            // open time instead.
            if (a <= 0.001f && !_panelClosing) a = Mathf.Clamp01((Time.unscaledTime - _panelOpenAt) / PanelFadeInTime);
            if (a <= 0f) return;
            BeginFade(a);
            try
            {
            Fill(panel, ColPanel);
            DrawBorder(panel);

            string levelName = (_panelEntries.Count > 0 && !string.IsNullOrEmpty(_panelEntries[0].levelName))
                ? _panelEntries[0].levelName
                : ReplayRuntime.LevelName(_panelLevel, _panelCell);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 8f, width - 28f, 30f),
                Lang.T("关卡回放 v1.0.40 · ", "Replays v1.0.40 · ") + levelName + "    (" + _panelEntries.Count + "/" + slots + ")",
                _styleTitle);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 34f, width - 28f, 18f),
                _panelEntries.Count == 0
                    ? Lang.T("这个关卡还没有录像  ——  通关一次后会自动记录第一份阵型     ·     右键/Esc 关闭", "No replays yet — clear the level once to record your first formation     ·     Right-click/Esc to close")
                    : Lang.T("左键 = 载入  ·  「修改」= 可改阵容  ·  右键 = 改名  ·  缺兵种的存档已锁定, 悬停查看  ·  右键空白/Esc 关闭", "Left-click = Load  ·  \"Edit\" = adjustable  ·  Right-click = Rename  ·  Missing-unit saves are locked; hover to inspect  ·  Right-click empty/Esc to close"),
                _styleHint);

            // Rows start below the title and hint; each slot takes 40 px, of which 34 are drawn,
            // leaving a 6 px gap.
            float top = panel.y + topH + headH;
            // Reset on each draw and set again only while the mouse is over a locked row;
            // TickMissingHover reads it to fade the tooltip.
            _hoverBadgeIndex = -1;
            for (int i = 0; i < slots; i++)
            {
                Rect row = new Rect(panel.x + 12f, top, width - 24f, rowH - 6f);
                bool exists = i < _panelEntries.Count;
                bool over = row.Contains(Event.current.mousePosition);
                float btnW = Mathf.Max(new float[] { MeasureText(_styleButton, Lang.T("修改", "Edit")), MeasureText(_styleButton, Lang.T("删除", "Delete")), MeasureText(_styleButton, Lang.T("确认?", "Sure?")) }) + 22f;
                Rect delBtn = new Rect(row.xMax - 4f - btnW, row.y + 4f, btnW, row.height - 8f);
                Rect editBtn = new Rect(delBtn.x - 8f - btnW, row.y + 4f, btnW, row.height - 8f);
                ReplayEntryData entry = exists ? _panelEntries[i] : null;
                List<MissingUnitInfo> missing = exists ? GetMissing(entry) : null;
                bool hasMissing = missing != null && missing.Count > 0;
                // The load area ends 6 px left of the edit button, so clicks on the buttons do not
                // also load.
                Rect loadRegion = new Rect(row.x, row.y, editBtn.xMin - row.x - 6f, row.height);
                Color rowColor;
                // Colour priority: empty slot, pending delete, locked for missing units, then
                // hover.
                if (!exists) rowColor = ColRowEmpty;
                else if (_confirmDelete == i) rowColor = ColRowConfirm;
                else if (hasMissing) rowColor = ColLockRow;
                else rowColor = over ? ColRowHover : ColRow;
                Fill(row, rowColor);

                if (exists)
                {
                    ReplayEntryData e = _panelEntries[i];
                    string baseName = string.IsNullOrEmpty(e.name) ? (Lang.T("存档 ", "Save ") + (i + 1)) : e.name;
                    string rowText = baseName +
                        "     " + e.timeText + Lang.T("      我方 ", "      Red ") + e.unitCountTeam0 + Lang.T(" · 敌方 ", " · Blue ") + e.unitCountTeam1;
                    GUI.Label(new Rect(row.x + 10f, row.y, loadRegion.width - 10f, row.height), rowText, _styleRowWrap);

                    if (hasMissing)
                    {
                        // The whole row, not only a badge, is the hover target for the
                        // missing-unit tooltip.
                        bool overBadge = row.Contains(Event.current.mousePosition);
                        if (overBadge)
                        {
                            _hoverBadgeIndex = i;
                            _tipEntry = e;
                            _tipMiss = missing;
                            _tipRect = row;
                        }
                    }

                    // While a rename dialog is open no row action responds.
                    bool canAct = _renameIndex < 0;
                    // Locked rows get neither a load area nor an edit button; only delete stays
                    // available.
                    if (canAct && !hasMissing && GUI.Button(loadRegion, GUIContent.none, _styleInvisible))
                    {
                        ReplayEntryData loadEntry = e;
                        int loadIndex = _panelIndex;
                        // Closes the panel but keeps the entry list before loading; the return
                        // stops this pass from drawing rows of a closed panel.
                        ClosePanelKeepCell();
                        GUI.depth = 0;
                        LogInfo("载入录像: 第 " + (i + 1) + " 条 [" + baseName + "] (阵型锁定)");
                        // The last argument is false here and true for the edit button.
                        ReplayEngine.LoadReplay(_panelLevel, loadIndex, _panelCell, loadEntry, false);
                        return;
                    }

                    if (!hasMissing)
                    {
                        bool overEdit = editBtn.Contains(Event.current.mousePosition);
                        Fill(editBtn, _renameIndex >= 0 ? ColRowEmpty : (overEdit ? ColDeleteHover : ColRowHover));
                        GUI.Label(editBtn, Lang.T("修改", "Edit"), _styleButton);
                        if (canAct && GUI.Button(editBtn, GUIContent.none, _styleInvisible))
                        {
                            ReplayEntryData editEntry = e;
                            int editIndex = _panelIndex;
                            ClosePanelKeepCell();
                            GUI.depth = 0;
                            LogInfo("修改录像: 第 " + (i + 1) + " 条 [" + baseName + "] (可改阵容)");
                            ReplayEngine.LoadReplay(_panelLevel, editIndex, _panelCell, editEntry, true);
                            return;
                        }
                    }

                    bool overDel = delBtn.Contains(Event.current.mousePosition);
                    Color delCol = (_confirmDelete == i) ? ColDeleteConfirm : (overDel ? ColDeleteHover : ColDelete);
                    Fill(delBtn, delCol);
                    GUI.Label(delBtn, _confirmDelete == i ? Lang.T("确认?", "Sure?") : Lang.T("删除", "Delete"), _styleButton);
                    // Two-click delete: the first click marks the row, a second on the same row
                    // deletes by index and reloads the list. Clicking delete on another row moves
                    // the mark there.
                    if (canAct && GUI.Button(delBtn, GUIContent.none, _styleInvisible))
                    {
                        if (_confirmDelete == i)
                        {
                            if (ReplayStore.DeleteEntry(_panelKey, i))
                                LogInfo("已删除回放 #" + (i + 1) + " [" + ReplayRuntime.LevelName(_panelLevel, _panelCell) + "]");
                            // Reloaded from the store, so rows below the deleted one move up; the
                            // missing-unit cache is cleared along with it.
                            _panelEntries = ReplayStore.GetEntries(_panelKey);
                            _missingCache.Clear();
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
                        (i + 1) + Lang.T(".  空存档位  ——  通关该关卡后会自动记录一份阵型", ".  Empty slot — a formation is recorded automatically after clearing this level"),
                        _styleRowDim);
                }
                top += rowH;
            }

            GUI.Label(new Rect(panel.x + 14f, panel.yMax - footH + 6f, width - 28f, 18f),
                Lang.T("条目 = 重摆那次阵型(阵型锁定，只能点开始)；「修改」= 可改阵容，打完会问是否覆盖原录像。", "Entry = replays that formation (locked, only Start). \"Edit\" = adjustable; after winning you'll be asked whether to overwrite."), _styleHint);

            // Drawn after the rows so it sits on top of them inside the same fade.
            if (_renameIndex >= 0)
            {
                DrawRenameDialog(panel);
            }

            // Drawn last so it overlaps the rows below the hovered one.
            DrawHoverTooltip();
            }
            finally
            {
                EndFade();
                GUI.depth = 0;
            }
        }

        private int RowIndexAtMouse()
        {
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (!_panelRect.Contains(mp)) return -1;
            // The 12 px side margins outside the rows also return -1.
            if (mp.x < _panelRect.x + 12f || mp.x > _panelRect.xMax - 12f) return -1;
            // The 52, 26 and 40 here must match DrawPanel's topH, headH and rowH. Example: a point
            // 100 px below the panel top gives rel 22 and row 0; 130 px gives rel 52 and row 1.
            float rowTop = _panelRect.y + 52f + 26f;
            float rel = mp.y - rowTop;
            if (rel < 0f) return -1;
            int row = Mathf.FloorToInt(rel / 40f);
            if (row < 0 || row >= ReplayStore.MaxSlots) return -1;
            // Empty slots return -1, so right-clicking one closes the panel instead of starting a
            // rename.
            if (row >= _panelEntries.Count) return -1;
            return row;
        }

        private void MigrateEntryNames(TABSCampaignLevelAsset level)
        {
            try
            {
                if (level == null) return;
                // The level's display name is handed to the store to normalise names under
                // _panelKey; both names and the resulting list go to the log.
                string realName = ReplayRuntime.LevelName(level);
                LogInfo("关卡显示名: [" + realName + "] (原始: [" + (level.Entity == null ? "null" : level.Entity.Name) + "])");
                ReplayStore.NormalizeSetName(_panelKey, realName);
                LogInfo("整理后存档名: " + DescribeEntries(_panelEntries));
            }
            catch (Exception e)
            {
                LogWarning("整理存档名字失败: " + e.Message);
            }
        }

        private static string DescribeEntries(List<ReplayEntryData> list)
        {
            // Formats as "#1 name | #2 name", with null entries written as "null".
            if (list == null || list.Count == 0) return "(空)";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(" | ");
                ReplayEntryData e = list[i];
                sb.Append(e == null ? "null" : "#" + (i + 1) + " " + e.name);
            }
            return sb.ToString();
        }

        private List<MissingUnitInfo> GetMissing(ReplayEntryData e)
        {
            // A null entry gives a fresh empty list; other entries are analysed once and cached
            // until the cache is cleared.
            List<MissingUnitInfo> list = new List<MissingUnitInfo>();
            if (e == null) return list;
            List<MissingUnitInfo> cached;
            if (_missingCache.TryGetValue(e, out cached)) return cached;
            cached = ReplayRuntime.AnalyzeMissing(e);
            _missingCache[e] = cached;
            return cached;
        }

        private void BeginRename(int index)
        {
            // Out-of-range indexes are ignored; a pending delete confirmation is dropped, and the
            // field gets focus on the next dialog draw.
            if (index < 0 || index >= _panelEntries.Count) return;
            ReplayEntryData e = _panelEntries[index];
            _renameIndex = index;
            _renameText = (e == null || e.name == null) ? "" : e.name;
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
            string newName = _renameText;
            int idx = _renameIndex;
            // On success the list is reloaded and the logged name is the stored one at that index,
            // which can differ from the typed text; on failure the panel keeps its old list.
            // Either way the dialog closes.
            bool ok = ReplayStore.RenameEntry(_panelKey, idx, newName);
            if (ok)
            {
                _panelEntries = ReplayStore.GetEntries(_panelKey);
                _missingCache.Clear();
                string showed = (idx < _panelEntries.Count && _panelEntries[idx] != null) ? _panelEntries[idx].name : newName;
                LogInfo("已改名: 第 " + (idx + 1) + " 条 -> [" + showed + "]");
            }
            CancelRename();
        }

        private void DrawRenameDialog(Rect panel)
        {
            string title = Lang.T("给第 ", "Rename save #") + (_renameIndex + 1) + Lang.T(" 份存档改名", "");
            string hint = Lang.T("回车确定 · Esc 取消 · 留空则恢复默认名（关卡名 + 序号）", "Enter = confirm · Esc = cancel · empty restores default name (level name + number)");
            float dw = Mathf.Max(new float[] { 420f, MeasureText(_styleRow, title), MeasureText(_styleHint, hint) }) + 32f;
            dw = Mathf.Clamp(dw, 360f, Mathf.Min(560f, panel.width - 24f));
            float dh = 142f;
            // Width is at least 420 px plus a 32 px margin, clamped between 360 px and the smaller
            // of 560 px and the panel width minus 24; the dialog is centred 120 px below the panel
            // top.
            Rect dlg = new Rect(panel.x + (panel.width - dw) * 0.5f, panel.y + 120f, dw, dh);
            Fill(dlg, ColPanel);
            DrawBorder(dlg);
            GUI.Label(new Rect(dlg.x + 16f, dlg.y + 10f, dw - 32f, 26f), title, _styleRow);
            GUI.Label(new Rect(dlg.x + 16f, dlg.y + 38f, dw - 32f, 18f), hint, _styleHint);
            GUIStyle field = _styleInput != null ? _styleInput : GUI.skin.textField;
            GUI.SetNextControlName("LR_RENAME_FIELD");
            // Input is capped at 40 characters.
            string txt = GUI.TextField(new Rect(dlg.x + 16f, dlg.y + 62f, dw - 32f, 28f), _renameText, 40, field);
            if (txt != _renameText) _renameText = txt;
            // Focus is requested once, after the field's control name has been registered in this
            // pass.
            if (_renameFocus)
            {
                _renameFocus = false;
                GUI.FocusControl("LR_RENAME_FIELD");
            }
            float okW = MeasureText(_styleButton, Lang.T("确定", "OK")) + 22f;
            float cancelW = MeasureText(_styleButton, Lang.T("取消", "Cancel")) + 22f;
            // The cancel button sits at the right edge, the confirm button to its left.
            Rect cancelBtn = new Rect(dlg.xMax - 16f - cancelW, dlg.yMax - 34f, cancelW, 24f);
            Rect okBtn = new Rect(cancelBtn.x - 10f - okW, dlg.yMax - 34f, okW, 24f);
            Fill(okBtn, ColDeleteHover);
            GUI.Label(okBtn, Lang.T("确定", "OK"), _styleButton);
            if (GUI.Button(okBtn, GUIContent.none, _styleInvisible)) ApplyRename();
            Fill(cancelBtn, ColDelete);
            GUI.Label(cancelBtn, Lang.T("取消", "Cancel"), _styleButton);
            if (GUI.Button(cancelBtn, GUIContent.none, _styleInvisible)) CancelRename();
        }

        private void TickMissingHover()
        {
            // Fades the tooltip in over 0.15 s while a locked row is hovered and out over 0.12 s
            // otherwise; once it is nearly invisible its target data is cleared.
            if (_hoverBadgeIndex >= 0)
            {
                _hoverAlpha = Mathf.Clamp01(_hoverAlpha + Time.unscaledDeltaTime / 0.15f);
                return;
            }
            _hoverAlpha = Mathf.Clamp01(_hoverAlpha - Time.unscaledDeltaTime / 0.12f);
            if (_hoverAlpha <= 0.01f)
            {
                _tipEntry = null;
                _tipMiss = null;
                _tipRect = Rect.zero;
            }
        }

        private void DrawHoverTooltip()
        {
            if (_hoverAlpha <= 0.01f) return;
            if (_renameIndex >= 0) return;
            if (_tipEntry == null || _tipMiss == null || _tipMiss.Count == 0) return;
            List<MissingUnitInfo> miss = _tipMiss;
            Rect anchor = _tipRect.width > 0f ? _tipRect : Rect.zero;
            int total = miss.Count;
            // At most 12 missing unit types are listed; any beyond that are summed up in one line
            // with the total.
            int shown = Mathf.Min(total, 12);
            float lineH = 22f;
            string headerText = Lang.T("缺失兵种", "Missing units");
            string subText = Lang.T("兵种未安装, 该存档已锁定, 装回后自动解封:", "Unit(s) missing — save locked; it unlocks after reinstalling:");
            float needW = Mathf.Max(300f, MeasureText(_styleRow, headerText), MeasureText(_styleHint, subText));
            for (int i = 0; i < shown; i++)
            {
                string nm = string.IsNullOrEmpty(miss[i].displayName) ? Lang.T("未知兵种", "Unknown unit") : miss[i].displayName;
                string line = "• " + nm + " ×" + miss[i].count;
                float w = MeasureText(_styleRow, line) + 32f;
                if (w > needW) needW = w;
            }
            needW = Mathf.Clamp(needW, 260f, Mathf.Min(520f, _panelRect.width - 16f));
            // 78 px of header plus 22 px per listed line plus 20 px for the summary: 3 types give
            // 144 px, 15 types give 78 + 264 + 20 = 362 px.
            float height = 78f + shown * lineH + (total > shown ? 20f : 0f);
            float x = anchor.width > 0f ? anchor.x : (_panelRect.x + 12f);
            // Placed under the hovered row and shifted left to stay inside the panel; if it would
            // pass the panel's bottom edge it goes above the row instead.
            if (x + needW > _panelRect.xMax - 8f) x = _panelRect.xMax - 8f - needW;
            float y = anchor.yMax + 6f;
            if (y + height > _panelRect.yMax - 8f) y = anchor.y - 6f - height;
            Rect tipRect = new Rect(x, y, needW, height);
            float oldAlpha = _guiAlpha;
            Color oldColor = GUI.color;
            // Multiplies the hover fade into both the Fill alpha and GUI.color, and restores both
            // afterwards so the rest of the panel keeps its own fade.
            _guiAlpha = oldAlpha * _hoverAlpha;
            GUI.color = new Color(1f, 1f, 1f, oldColor.a * _hoverAlpha);
            Fill(tipRect, ColPanel);
            DrawBorder(tipRect);
            GUI.Label(new Rect(tipRect.x + 14f, tipRect.y + 8f, needW - 28f, 24f), headerText, _styleRow);
            GUI.Label(new Rect(tipRect.x + 14f, tipRect.y + 32f, needW - 28f, 34f), subText, _styleHint);
            float iy = tipRect.y + 64f;
            for (int i = 0; i < shown; i++)
            {
                MissingUnitInfo m = miss[i];
                string nm = string.IsNullOrEmpty(m.displayName) ? Lang.T("未知兵种", "Unknown unit") : m.displayName;
                GUI.Label(new Rect(tipRect.x + 14f, iy, needW - 28f, lineH),
                    "• " + nm + " ×" + m.count, _styleRow);
                iy += lineH;
            }
            if (total > shown)
            {
                GUI.Label(new Rect(tipRect.x + 14f, iy, needW - 28f, 20f),
                    Lang.T("… 等共 ", "") + total + Lang.T(" 种", " types"), _styleHint);
            }
            _guiAlpha = oldAlpha;
            GUI.color = oldColor;
        }

        void OnDestroy()
        {
            // Gives camera input and the EventSystem back and saves the store when the plugin
            // object is destroyed; each step has its own guard so one failure does not skip the
            // rest.
            try { UnlockCamera(); } catch { }
            try { RestoreEventSystem(); } catch { }
            try { ReplayStore.SaveIfNeeded(); } catch { }
        }
    }
}
