// Stand-in for the battle game's own types: unit database, campaign data and progress, scene
// loading, game modes with placement and battle, the placement brush and UI, curtains and the
// menu's level grid. It does what the game does on the calls the plug-in makes; no AI, physics
// or rendering: a battle ends when the host says which team won.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS
{
    public struct DatabaseID
    {
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
    }

    public class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name;
    }

    public interface IDatabaseEntity
    {
        DatabaseEntity Entity { get; }
    }

    public class TurningData
    {
        public AnimationCurve TurnSpeedCurve;
    }

    public class UnitBlueprint : ScriptableObject, IDatabaseEntity
    {
        public DatabaseEntity Entity { get; set; }
        public bool HasMissingComponents { get; set; }
        public TurningData turningData;
        public AnimationCurve turnSpeedCurve;
        public AnimationCurve TurnSpeedCurve { get { return turningData != null ? turningData.TurnSpeedCurve : turnSpeedCurve; } }
    }

    public class LandfallUnitDatabase
    {
        static readonly LandfallUnitDatabase _database = new LandfallUnitDatabase();
        public static LandfallUnitDatabase GetDatabase() { return _database; }

        public readonly List<IDatabaseEntity> UnitList = new List<IDatabaseEntity>();
        public TurningData defaultTurningData = new TurningData();

        public UnitBlueprint GetUnitByIDs(int id, int modID)
        {
            return UnitList.OfType<UnitBlueprint>().FirstOrDefault(u => u.Entity.GUID.m_ID == id && u.Entity.GUID.m_modID == modID);
        }

        public UnitBlueprint GetUnitByName(string name)
        {
            return UnitList.OfType<UnitBlueprint>().FirstOrDefault(u => u.Entity.Name == name);
        }
    }

    public enum Team { Red = 0, Blue = 1 }

    /// <summary>The units placed for each team in the current match.</summary>
    public class TeamLayouts
    {
        readonly Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>> _teams = new Dictionary<Team, List<TABSCampaignLevelAsset.TABSLayoutUnit>>
        {
            { Team.Red, new List<TABSCampaignLevelAsset.TABSLayoutUnit>() },
            { Team.Blue, new List<TABSCampaignLevelAsset.TABSLayoutUnit>() },
        };
        public List<TABSCampaignLevelAsset.TABSLayoutUnit> GetTeamLayout(Team team) { return _teams[team]; }
        public bool TeamLayoutHasUnits(Team team) { return _teams[team].Count > 0; }
    }

    public class Unit : MonoBehaviour
    {
        TFBGames.UnitsSpawnMonitor m_unitsSpawnMonitor;
    }

    public class MapAsset : ScriptableObject { }

    public class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode;
    }

    public class PlacementUI : MonoBehaviour
    {
        public static PlacementUI Instance;
        UnitPlacementBrush m_unitPlacementBrush;

        void Awake() { Instance = this; }
        internal void SetBrush(UnitPlacementBrush brush) { m_unitPlacementBrush = brush; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearTeam(Team team)
        {
            m_unitPlacementBrush.Layouts.GetTeamLayout(team).Clear();
        }

        public void ClearRed() { ClearTeam(Team.Red); }
        public void ClearBlue() { ClearTeam(Team.Blue); }
    }

    public class VerticalCurtainController : MonoBehaviour
    {
        object m_animator;
        public bool AreCurtainsClosed { get; private set; }
        public void OpenCurtains() { AreCurtainsClosed = false; }
        /// <summary>
        /// Both texts are ignored and only the flag changes; this stub draws nothing on the
        /// curtains.
        /// </summary>
        public void CloseCurtains(string header, string subHeader) { AreCurtainsClosed = true; }
    }

    public static class TABSSceneManager
    {
        static string _scene = "";
        static MapAsset _map;
        public static bool IsLoading { get; private set; }
        public static bool IsInMainMenuScene() { return _scene == "MainMenu"; }
        public static bool IsInGameScene() { return _scene == "Battle"; }

        static void UnloadScene()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>())
                if (go.SceneName != "" && go.transform.parent == null) UnityEngine.Object.Destroy(go);
            ServiceLocator.GetService<GameModeService>().CurrentGameMode = null;
        }

        internal static GameObject NewSceneObject(string name, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.SceneName = _scene;
            return go;
        }

        /// <summary>The main menu with the campaign list page open.</summary>
        public static void LoadMainMenu()
        {
            UnloadScene();
            _scene = "MainMenu";
            NewSceneObject("EventSystem", typeof(EventSystem));
            NewSceneObject("MainMenuStateHandler", typeof(MainMenuStateHandler), typeof(MainMenuUIHandler));
            LevelSelection page = NewSceneObject("LevelSelection", typeof(RectTransform), typeof(LevelSelection), typeof(CampaignLevelSelector), typeof(UIStateManager.InterfaceStateManager)).GetComponent<LevelSelection>();
            page.OpenCampaignList();
        }

        /// <summary>Loads the battle map of the current campaign level and enters placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMap(MapAsset map, bool showLoadingScreen)
        {
            UnloadScene();
            _scene = "Battle";
            _map = map;
            NewSceneObject("EventSystem", typeof(EventSystem));
            GameObject go = NewSceneObject("GameMode", typeof(CampaignGameMode), typeof(UnitPlacementBrush), typeof(PlacementUI), typeof(VerticalCurtainController));
            CampaignGameMode mode = go.GetComponent<CampaignGameMode>();
            mode.Brush.Layouts = mode.TeamLayouts;
            go.GetComponent<PlacementUI>().SetBrush(mode.Brush);
            ServiceLocator.GetService<GameModeService>().CurrentGameMode = mode;
            mode.Begin(CampaignPlayerDataHolder.GetCurrentLevel());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReloadMap() { LoadMap(_map, true); }

        public static void LoadCampaign() { LoadMap(CampaignPlayerDataHolder.GetCurrentLevel().MapAsset, true); }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush : MonoBehaviour
    {
        bool _blocked;
        internal TeamLayouts Layouts;
        public bool IsRunningPlacementRoutine { get { return false; } }
        public bool IsBlocked { get { return _blocked; } }
        public void BlockPlacement() { _blocked = true; }
        public void UnblockPlacement() { _blocked = false; }

        /// <summary>The player's own placing happens through PlaceUnit and RemoveUnit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceLayout(TABSCampaignLevelAsset.TABSLayoutUnit[] layout, Team team, Action onDone)
        {
            Layouts.GetTeamLayout(team).AddRange(layout);
            if (onDone != null) onDone();
        }

        /// <summary>The player places one unit; refused while placement is blocked.</summary>
        public bool PlaceUnit(UnitBlueprint blueprint, Vector3 position, Team team)
        {
            if (_blocked) return false;
            Layouts.GetTeamLayout(team).Add(new TABSCampaignLevelAsset.TABSLayoutUnit { m_unitBlueprint = blueprint, m_position = position });
            return true;
        }

        public bool RemoveUnit(Team team, int index)
        {
            List<TABSCampaignLevelAsset.TABSLayoutUnit> list = Layouts.GetTeamLayout(team);
            if (_blocked || index < 0 || index >= list.Count) return false;
            list.RemoveAt(index);
            return true;
        }
    }
}

namespace Landfall.TABS.GameMode
{
    public class BaseGameMode : MonoBehaviour
    {
        public bool MatchOver { get; set; }
        public bool InBattle { get; protected set; }
        public TeamLayouts TeamLayouts { get; private set; }
        public UnitPlacementBrush Brush { get { return GetComponent<UnitPlacementBrush>(); } }
        public VerticalCurtainController CurtainController { get { return GetComponent<VerticalCurtainController>(); } }
        /// <summary>What each team had when the battle started; a restart places it again.</summary>
        protected TABSCampaignLevelAsset.TABSLayoutUnit[] m_startRed = new TABSCampaignLevelAsset.TABSLayoutUnit[0];
        protected TABSCampaignLevelAsset.TABSLayoutUnit[] m_startBlue = new TABSCampaignLevelAsset.TABSLayoutUnit[0];

        void Awake() { TeamLayouts = new TeamLayouts(); }

        bool CanStartGame() { return !InBattle && !MatchOver && TeamLayouts.TeamLayoutHasUnits(Team.Red) && TeamLayouts.TeamLayoutHasUnits(Team.Blue); }

        public void StartGame()
        {
            if (!CanStartGame()) return;
            m_startRed = TeamLayouts.GetTeamLayout(Team.Red).ToArray();
            m_startBlue = TeamLayouts.GetTeamLayout(Team.Blue).ToArray();
            InBattle = true;
            EnterBattle();
        }

        protected virtual void EnterBattle() { }
        protected virtual void EnterPlacement() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartMatch()
        {
            MatchOver = false;
            InBattle = false;
            EnterPlacement();
        }
    }

    public class CampaignGameMode : BaseGameMode
    {
        bool m_playerWonMatch;
        TABSCampaignLevelAsset m_lastLoadedLevel;

        internal void Begin(TABSCampaignLevelAsset level)
        {
            m_lastLoadedLevel = level;
            m_startRed = level.RedLayout;
            m_startBlue = level.BlueLayout;
            OnEnterPlacementState();
        }

        protected override void EnterBattle() { OnEnterBattleState(); }
        protected override void EnterPlacement() { OnEnterPlacementState(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterPlacementState()
        {
            TeamLayouts.GetTeamLayout(Team.Red).Clear();
            TeamLayouts.GetTeamLayout(Team.Blue).Clear();
            Brush.PlaceLayout(m_startRed, Team.Red, null);
            Brush.PlaceLayout(m_startBlue, Team.Blue, null);
        }

        /// <summary>
        /// Empty in this stub, so no units spawn or fight; a battle lasts until OnWinnerDecided is
        /// called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterBattleState() { }

        /// <summary>The battle is decided: the match is over and a player win counts for the campaign.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWinnerDecided(Team winningTeam)
        {
            InBattle = false;
            MatchOver = true;
            m_playerWonMatch = winningTeam == Team.Red;
            if (m_playerWonMatch) CampaignPlayerDataHolder.CompletedCurrentLevel();
        }
    }
}

namespace Landfall.TABS.Workshop
{
    public class TABSCampaignLevelAsset : ScriptableObject
    {
        public class TABSLayoutUnit
        {
            public UnitBlueprint m_unitBlueprint;
            public Vector3 m_position;
            public float Rotation;
            public bool CampaignUnit;
        }

        public DatabaseEntity Entity;
        public string FilePath;
        public int ModID;
        public bool IsCustomCampaignLevel;
        public bool IsModIOLevel;
        public bool LocalClientOwnedCustomContent;
        public MapAsset MapAsset = new MapAsset();
        public TABSLayoutUnit[] RedLayout = new TABSLayoutUnit[0];
        public TABSLayoutUnit[] BlueLayout = new TABSLayoutUnit[0];
    }

    public class TABSCampaignAsset : ScriptableObject
    {
        public TABSCampaignLevelAsset[] LevelsInCampaign { get; set; }
        public bool IsCustomCampaign;
        public bool IsModCampaign;
        public int ModID;
    }

    public class BattleCreatorAssetUICellBase : MonoBehaviour
    {
        public TABSCampaignLevelAsset LevelAsset;
        public string ContentName;
    }

    public class CampaignCreatorLevelCellUI : MonoBehaviour
    {
        public TABSCampaignLevelAsset CampaignLevel;
        public string LevelName;
    }
}

namespace TFBGames
{
    public class UnitsSpawnMonitor
    {
        public void OnUnitStart(Unit unit) { }
    }

    public class InputService : MonoBehaviour
    {
        public int CurrentState { get; private set; }
        public void ChangeToGameplay() { CurrentState = 0; }
    }
}

public static class ServiceLocator
{
    static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

    /// <summary>One service object of each type, created on first use and kept across scenes.</summary>
    public static T GetService<T>() where T : Component
    {
        object service;
        if (!_services.TryGetValue(typeof(T), out service))
            _services[typeof(T)] = service = new GameObject(typeof(T).Name).AddComponent<T>();
        return (T)service;
    }
}

/// <summary>The game's text table; it has no phrases here, so a key reads back as itself.</summary>
public static class Localizer
{
    public static int m_locale;
    public static CultureInfo ActiveCultureInfo { get; set; }
    public static string GetSinglePhrase(string key, string[] args) { return key; }
}

public class MouseLook : MonoBehaviour
{
    bool m_allowInput = true;
    public void AlowInput(bool allow) { m_allowInput = allow; }
}

/// <summary>The campaigns, the one being played, its level and the player's progress.</summary>
public static class CampaignPlayerDataHolder
{
    public static readonly List<TABSCampaignAsset> Campaigns = new List<TABSCampaignAsset>();
    /// <summary>The player's own battles outside any campaign.</summary>
    public static readonly List<TABSCampaignLevelAsset> CustomBattles = new List<TABSCampaignLevelAsset>();
    public static readonly HashSet<string> CompletedLevels = new HashSet<string>();
    public static TABSCampaignAsset SelectedCampaign { get; set; }
    public static bool AutoLoadNextLevel { get; set; }
    static int _LevelIndex = -1;
    static TABSCampaignLevelAsset _currentLevel;

    public static TABSCampaignLevelAsset[] GetLevelsInCurrentCampaign() { return SelectedCampaign == null ? null : SelectedCampaign.LevelsInCampaign; }
    public static TABSCampaignLevelAsset GetCurrentLevel() { return _currentLevel; }

    public static void StartedPlayingBattle(TABSCampaignLevelAsset level)
    {
        _currentLevel = level;
        _LevelIndex = SelectedCampaign == null ? -1 : Array.IndexOf(SelectedCampaign.LevelsInCampaign, level);
    }

    public static void LoadCampaignLevelWithIndex(int index)
    {
        _LevelIndex = index;
        _currentLevel = SelectedCampaign.LevelsInCampaign[index];
        TABSSceneManager.LoadMap(_currentLevel.MapAsset, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadNextCampaignLevel()
    {
        if (SelectedCampaign != null && _LevelIndex + 1 < SelectedCampaign.LevelsInCampaign.Length) LoadCampaignLevelWithIndex(_LevelIndex + 1);
        else TABSSceneManager.LoadMainMenu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CompletedCurrentLevel()
    {
        if (_currentLevel != null) CompletedLevels.Add(_currentLevel.name);
    }
}

public class MainMenuStateHandler : MonoBehaviour
{
    public enum MenuState { Main = 0, Campaigns = 1, CampaignLevels = 2 }
    public static MainMenuStateHandler Instance;
    public TABSCampaignAsset SelectedCampaign;
    LevelSelection campaignLevelSelectUI;
    MenuState m_CurrentMenuState;

    void Awake() { Instance = this; }

    public void OnCampaignSelected(TABSCampaignAsset campaign)
    {
        SelectedCampaign = campaign;
        CampaignPlayerDataHolder.SelectedCampaign = campaign;
    }
}

/// <summary>The menu canvas: which page state is out.</summary>
public class MainMenuUIHandler : MonoBehaviour
{
    public class MenuStateEntry
    {
        public MainMenuStateHandler.MenuState state;
        public bool levelSelectIsOut;
    }

    MenuStateEntry[] menuStates =
    {
        new MenuStateEntry { state = MainMenuStateHandler.MenuState.Main },
        new MenuStateEntry { state = MainMenuStateHandler.MenuState.CampaignLevels, levelSelectIsOut = true },
    };
    MainMenuStateHandler stateHandler;
    public MainMenuStateHandler.MenuState currentMenuState { get; private set; }

    void Toggle()
    {
        bool out_ = menuStates.Any(s => s.state == currentMenuState && s.levelSelectIsOut);
        foreach (LevelSelection page in UnityEngine.Object.FindObjectsOfTypeAll(typeof(LevelSelection)).Cast<LevelSelection>())
            page.gameObject.SetActive(out_);
    }
}

namespace GamepadUI.StateManager.Core
{
    public class UIComponent : MonoBehaviour
    {
        public enum LevelType { None = 0, Campaigns = 1, CampaignLevels = 2, CustomBattles = 3 }
        protected LevelType levelType;
        protected UIStateManager.InterfaceStateManager stateManager;
    }
}

namespace UIStateManager
{
    public class InterfaceStateManager : MonoBehaviour
    {
        bool OpenUIComponent(GamepadUI.StateManager.Core.UIComponent component, bool instant)
        {
            component.gameObject.SetActive(true);
            return true;
        }
    }
}

/// <summary>The menu page with the campaign list or a campaign's level grid.</summary>
public class LevelSelection : GamepadUI.StateManager.Core.UIComponent
{
    List<TABSCampaignAsset> availableCampaigns = new List<TABSCampaignAsset>();
    TABSCampaignAsset m_SelectedCampaignLevel;
    CampaignPlayCellUI m_SelectedCampaignUICell;

    void Awake() { availableCampaigns.AddRange(CampaignPlayerDataHolder.Campaigns); }

    internal void OpenCampaignList()
    {
        levelType = LevelType.Campaigns;
        OpenPage();
        Populate(0);
    }

    /// <summary>The custom battles screen: a card per battle of the player's own.</summary>
    public void OpenCustomBattles()
    {
        levelType = LevelType.CustomBattles;
        OpenPage();
        Populate(0);
    }

    void OpenPage() { gameObject.SetActive(true); }

    void LoadCampaign() { levelType = LevelType.CampaignLevels; Populate(0); }

    void OnCampaignClicked(CampaignPlayCellUI cell)
    {
        m_SelectedCampaignLevel = cell.CurrentCampaign;
        m_SelectedCampaignUICell = cell;
        MainMenuStateHandler.Instance.OnCampaignSelected(cell.CurrentCampaign);
        LoadCampaign();
    }

    /// <summary>Builds the cells of the page in a row across the screen middle.</summary>
    void Populate(int page)
    {
        foreach (Transform child in Enumerable.Range(0, transform.childCount).Select(transform.GetChild).ToArray())
            UnityEngine.Object.Destroy(child.gameObject);
        if (levelType == LevelType.Campaigns)
        {
            for (int i = 0; i < availableCampaigns.Count; i++)
            {
                CampaignPlayCellUI cell = NewCell(i, availableCampaigns[i].name, typeof(Button)).AddComponent<CampaignPlayCellUI>();
                cell.CurrentCampaign = availableCampaigns[i];
                cell.GetComponent<Button>().onClick.AddListener(() => OnCampaignClicked(cell));
            }
        }
        else if (levelType == LevelType.CampaignLevels && m_SelectedCampaignLevel != null)
        {
            TABSCampaignLevelAsset[] levels = m_SelectedCampaignLevel.LevelsInCampaign;
            for (int i = 0; i < levels.Length; i++)
            {
                int index = i;
                CampaignSelectedCellUI cell = NewCell(i, levels[i].Entity.Name, typeof(Button)).AddComponent<CampaignSelectedCellUI>();
                cell.Setup(levels[i], index);
                cell.GetComponent<Button>().onClick.AddListener(() => CampaignPlayerDataHolder.LoadCampaignLevelWithIndex(index));
            }
        }
        else if (levelType == LevelType.CustomBattles)
        {
            for (int i = 0; i < CampaignPlayerDataHolder.CustomBattles.Count; i++)
                NewCell(i, CampaignPlayerDataHolder.CustomBattles[i].Entity.Name, typeof(CustomContentBattleButton)).GetComponent<CustomContentBattleButton>().Setup(CampaignPlayerDataHolder.CustomBattles[i]);
        }
    }

    GameObject NewCell(int i, string title, Type clickHandler)
    {
        GameObject go = TABSSceneManager.NewSceneObject("Cell" + i, typeof(RectTransform), typeof(Graphic), clickHandler);
        go.transform.SetParent(transform);
        RectTransform rt = (RectTransform)go.transform;
        rt.position = new Vector3(200f + i * 260f, 540f, 0f);
        rt.rect = new Rect(-110f, -70f, 220f, 140f);
        GameObject label = TABSSceneManager.NewSceneObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(go.transform);
        ((RectTransform)label.transform).position = rt.position;
        ((RectTransform)label.transform).rect = new Rect(-100f, 20f, 200f, 40f);
        label.GetComponent<TextMeshProUGUI>().text = title;
        return go;
    }
}

public class CampaignPlayCellUI : MonoBehaviour
{
    public TABSCampaignAsset CurrentCampaign;
}

public class CampaignSelectedCellUI : MonoBehaviour
{
    Button m_Button;
    public TABSCampaignLevelAsset CampaignLevelReference { get; private set; }
    public int CampaignIndex { get; private set; }

    internal void Setup(TABSCampaignLevelAsset level, int index)
    {
        CampaignLevelReference = level;
        CampaignIndex = index;
        m_Button = GetComponent<Button>();
    }
}

public class CampaignLevelSelector : MonoBehaviour
{
    void OnLevelClicked(int index) { CampaignPlayerDataHolder.LoadCampaignLevelWithIndex(index); }
}

/// <summary>A custom battle's card: a left click plays it, a right click shows its details.</summary>
public class CustomContentBattleButton : MonoBehaviour, IPointerClickHandler
{
    TABSCampaignLevelAsset battle;
    TMP_Text BattleNameText;
    public bool DetailsShown;

    internal void Setup(TABSCampaignLevelAsset customBattle)
    {
        battle = customBattle;
        BattleNameText = gameObject.GetComponentInChildren<TMP_Text>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right) { DetailsShown = true; return; }
        CampaignPlayerDataHolder.StartedPlayingBattle(battle);
        TABSSceneManager.LoadCampaign();
    }
}
