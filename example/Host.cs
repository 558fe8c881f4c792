// The host's part: creates the plug-in as BepInEx would inside the game, builds a small campaign
// as the game holds it, runs the engine's frames and turns a player's actions into input and game
// calls. Everything else goes through the game's own types (stand-ins in stubs/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;

namespace TabsLevelReplay.Example
{
    public class Host
    {
        /// <summary>
        /// Each Frame advances unscaled time by this full step and game time by this step times
        /// Time.timeScale.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// A name's position here plus one is its blueprint ID, so Knight is 1 and Viking is 4;
        /// AddBlueprint uses this.
        /// </summary>
        static readonly string[] UnitNames = { "Knight", "Archer", "Farmer", "Viking" };
        public readonly TABSCampaignAsset Campaign;
        public readonly string DataDir;

        /// <summary>
        /// The folders and the language are set before anything else, since BaseUnityPlugin's
        /// constructor builds its settings file path from Paths.ConfigPath. Any language other than
        /// "en", not only "zh", selects locale 7 and the zh-CN culture.
        /// </summary>
        public Host(string dataDir, string configDir, string language)
        {
            DataDir = dataDir;
            Application.persistentDataPath = dataDir;
            Paths.ConfigPath = configDir;
            bool english = language == "en";
            Localizer.m_locale = english ? 0 : 7;
            Localizer.ActiveCultureInfo = new CultureInfo(english ? "en-US" : "zh-CN");

            // Blueprints go in first because NewLevel looks Farmer and Viking up by name. A lookup
            // before they exist would leave the layout units' blueprints null.
            foreach (string unit in UnitNames) AddBlueprint(unit);
            // Levels 1 to 3 get IDs 101 to 103 and 2, 3 and 4 blue units. Their red side starts
            // empty, so StartGame does nothing until the player places at least one red unit.
            TABSCampaignLevelAsset[] levels = Enumerable.Range(1, 3).Select(i => NewLevel("Level " + i, 100 + i, i + 1)).ToArray();
            Campaign = new TABSCampaignAsset { name = "Campaign 1", LevelsInCampaign = levels };
            CampaignPlayerDataHolder.Campaigns.Add(Campaign);
            // The player's own battles, shown on the custom battles screen (action "custom").
            string[] battles = { "Hill Fort", "River Ford" };
            for (int i = 0; i < battles.Length; i++)
            {
                // Hill Fort gets ID 201 and River Ford 202, each with two blue units; they go only
                // into CustomBattles, never into a campaign.
                TABSCampaignLevelAsset level = NewLevel(battles[i], 201 + i, 2);
                level.LocalClientOwnedCustomContent = true;
                CampaignPlayerDataHolder.CustomBattles.Add(level);
            }
            // The menu scene is built before the plug-in is added, so the campaign list page
            // already exists when the plug-in's Awake and first frame run.
            TABSSceneManager.LoadMainMenu();

            // As BepInEx does: the plug-in is a component on its own object, and Awake runs on adding it.
            new GameObject("BepInEx_Manager").AddComponent<ReplayPlugin>();
            // One frame runs at once so the plug-in's first Update and OnGUI happen and Drawn has
            // output before the first action is read.
            Frame();
        }

        /// <summary>
        /// Static, so IDs for names outside UnitNames keep counting across every Host in the
        /// process: 101, then 102, and so on.
        /// </summary>
        static int _nextUnitId = 1;

        /// <summary>
        /// The asset name drops the spaces ("Level 1" becomes "Level1") and is what CompletedLevels
        /// records, while Entity.Name keeps the spaced name shown on cells. Blue units alternate
        /// Farmer and Viking at x = 0, 2, 4 on z = 20.
        /// </summary>
        static TABSCampaignLevelAsset NewLevel(string name, int id, int blueUnits)
        {
            return new TABSCampaignLevelAsset
            {
                name = name.Replace(" ", ""), Entity = new DatabaseEntity { GUID = new DatabaseID(0, id), Name = name },
                BlueLayout = Enumerable.Range(0, blueUnits).Select(k => new TABSCampaignLevelAsset.TABSLayoutUnit
                {
                    m_unitBlueprint = Blueprint(k % 2 == 0 ? "Farmer" : "Viking"), m_position = new Vector3(k * 2f, 0f, 20f), Rotation = 180f, CampaignUnit = true,
                }).ToArray(),
            };
        }

        public static UnitBlueprint Blueprint(string name)
        {
            return LandfallUnitDatabase.GetDatabase().GetUnitByName(name);
        }

        /// <summary>A unit blueprint back in the game (or new); the same name keeps the same ID.</summary>
        public static void AddBlueprint(string name)
        {
            // A name in UnitNames gets its position plus one (Archer gives 2); any other name gets
            // the next value of the shared counter.
            int id = Array.IndexOf(UnitNames, name) + 1;
            if (id == 0) id = 100 + _nextUnitId++;
            var bp = new UnitBlueprint { name = name + "_Blueprint", Entity = new DatabaseEntity { GUID = new DatabaseID(0, id), Name = name } };
            // There is no check for an existing name: adding one twice leaves two entries, and
            // Blueprint and RemoveBlueprint find only the first.
            LandfallUnitDatabase.GetDatabase().UnitList.Add(bp);
        }

        /// <summary>The blueprint leaves the game, as when the mod that added it is removed.</summary>
        public static bool RemoveBlueprint(string name)
        {
            UnitBlueprint bp = Blueprint(name);
            if (bp == null) return false;
            LandfallUnitDatabase.GetDatabase().UnitList.Remove(bp);
            // It leaves the database list before it is destroyed; layout units that already hold
            // this blueprint keep their reference.
            UnityEngine.Object.Destroy(bp);
            return true;
        }

        /// <summary>
        /// Null while the main menu is loaded, because scene loading clears CurrentGameMode;
        /// actions that read Mode need a battle scene.
        /// </summary>
        public static BaseGameMode Mode { get { return ServiceLocator.GetService<GameModeService>().CurrentGameMode; } }

        /// <summary>One engine frame: Update, LateUpdate and OnGUI on every live behaviour, then the frame's input is cleared.</summary>
        public void Frame()
        {
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            // Every behaviour gets Update before any gets LateUpdate. The list is fetched again
            // for each message, so objects made during Update also get LateUpdate in this frame.
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (UnityEngine.Object b in UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour)))
                    MonoBehaviour.Invoke(b, message);
            // Cleared right before OnGUI, so after a frame GUI.drawn holds only that frame's
            // drawing, which Find and Drawn read.
            GUI.drawn.Clear();
            foreach (UnityEngine.Object b in UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour)))
                MonoBehaviour.Invoke(b, "OnGUI");
            // Input is cleared only after the whole frame, so a key, click or typed text set
            // before Frame is seen by exactly one frame. mousePosition is kept, so a hover lasts.
            Input.keysDown.Clear();
            Input.mouseButtonsDown.Clear();
            Input.inputString = "";
        }

        public void Wait(float seconds)
        {
            // Runs frames until the summed frame time reaches seconds, about 60 a second; zero or
            // less runs none.
            for (float t = 0f; t < seconds; t += FrameTime) Frame();
        }

        /// <summary>Where a text shows: a UI text that reads just so, else a label drawn last frame; in screen pixels (origin bottom-left).</summary>
        public Vector2? Find(string text)
        {
            // A UI text must match exactly and wins over any label. Labels are tried for an exact
            // match first, then for one containing the text, latest drawn first.
            TMP_Text t = UnityEngine.Object.FindObjectsOfType(typeof(TMP_Text)).Cast<TMP_Text>().FirstOrDefault(x => x.text == text);
            GUIDrawn d = GUI.drawn.LastOrDefault(g => g.kind == "label" && g.text == text)
                ?? GUI.drawn.LastOrDefault(g => g.kind == "label" && g.text != null && g.text.Contains(text));
            // Label rects have a top-left origin, so y is flipped: on a 1080-pixel screen a label
            // centred at y 100 gives 980.
            if (t == null && d != null) return new Vector2(d.rect.center.x, Screen.height - d.rect.center.y);
            if (t == null) return null;
            RectTransform rt = (RectTransform)t.transform;
            // The point is the transform position plus the rect centre: a cell title at (200, 540)
            // with rect (-100, 20, 200, 40) gives (200, 580).
            return new Vector2(rt.position.x + rt.rect.center.x, rt.position.y + rt.rect.center.y);
        }

        public void Click(Vector2 at, int button)
        {
            Input.mousePosition = new Vector3(at.x, at.y, 0f);
            Input.mouseButtonsDown.Add(button);
            Frame();
        }

        /// <summary>Runs one action line; returns what to print about it.</summary>
        public string Do(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with '#' do nothing and run no frame.
            if (w.Length == 0 || w[0].StartsWith("#")) return "";
            string rest = string.Join(" ", w.Skip(1));
            // Parses word i with the invariant culture, so decimals use a dot; a missing or
            // non-numeric word throws.
            Func<int, float> num = i => float.Parse(w[i], CultureInfo.InvariantCulture);
            // Only the word "blue" picks blue; any other word, or none, picks red.
            Func<int, Team> team = i => w.Length > i && w[i] == "blue" ? Team.Blue : Team.Red;
            switch (w[0])
            {
                case "menu": TABSSceneManager.LoadMainMenu(); break;
                case "custom":
                    TABSSceneManager.LoadMainMenu();
                    ((LevelSelection)UnityEngine.Object.FindObjectsOfType(typeof(LevelSelection))[0]).OpenCustomBattles();
                    break;
                case "level":
                    CampaignPlayerDataHolder.SelectedCampaign = Campaign;
                    // Level numbers count from 1: "level 1" loads index 0.
                    CampaignPlayerDataHolder.LoadCampaignLevelWithIndex((int)num(1) - 1);
                    break;
                case "place":
                    // For example, "place Knight 3 5 blue" puts a Knight at (3, 0, 5) on the blue
                    // side; a blocked brush refuses it.
                    if (!Mode.Brush.PlaceUnit(Blueprint(w[1]), new Vector3(num(2), 0f, num(3)), team(4))) return "placing refused";
                    break;
                case "remove": if (!Mode.Brush.RemoveUnit(team(1), (int)num(2))) return "removing refused"; break;
                case "clear": PlacementUI.Instance.ClearTeam(team(1)); break;
                case "start": Mode.StartGame(); break;
                // Only a red win marks the level completed.
                case "win": ((CampaignGameMode)Mode).OnWinnerDecided(team(1)); break;
                case "restart": Mode.RestartMatch(); break;
                case "next": CampaignPlayerDataHolder.LoadNextCampaignLevel(); break;
                case "click":
                case "rclick":
                case "hover":
                    // Exactly two words after the action, the first of them a number, mean a
                    // screen point; anything else is text to find. So "click Level 1" looks for
                    // the text "Level 1".
                    Vector2? at = w.Length == 3 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? new Vector2(num(1), num(2)) : Find(rest);
                    if (at == null) return "nothing shows \"" + rest + "\"";
                    // A hover only moves the mouse and then falls through to the frame below. A
                    // click runs its own frame in Click and returns, so no second frame follows
                    // it.
                    if (w[0] == "hover") { Input.mousePosition = new Vector3(at.Value.x, at.Value.y, 0f); break; }
                    Click(at.Value, w[0] == "click" ? 0 : 1);
                    return "";
                case "key": Input.keysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), w[1])); break;
                case "type": Input.inputString = rest; break;
                case "erase": Input.inputString = new string('\b', 80); break;
                case "wait":
                    // A trailing "s" means seconds ("wait 2s"); otherwise the number counts
                    // frames: "wait 30" is 30 × 1/60 = 0.5 s.
                    Wait(w[1].EndsWith("s") ? float.Parse(w[1].TrimEnd('s'), CultureInfo.InvariantCulture) : num(1) * FrameTime);
                    return "";
                case "unit-remove": return RemoveBlueprint(w[1]) ? "" : "no such unit";
                case "unit-add": AddBlueprint(w[1]); break;
                case "file":
                    string path = Path.Combine(DataDir, "TABS_LevelReplays", "replays.txt");
                    return File.Exists(path) ? File.ReadAllText(path) : "(no file)";
                case "show": return State();
                default: return "unknown action: " + w[0];
            }
            // Every action that breaks out of the switch runs one frame, so its effect shows in
            // Drawn.
            Frame();
            return "";
        }

        /// <summary>The scene as a player sees it: the level, both armies, the curtains and the campaign progress.</summary>
        public string State()
        {
            var lines = new List<string>();
            BaseGameMode mode = Mode;
            TABSCampaignLevelAsset level = CampaignPlayerDataHolder.GetCurrentLevel();
            if (mode == null) lines.Add("scene: main menu");
            else
            {
                // Battle is checked before match over; placement is what remains.
                lines.Add("scene: " + level.Entity.Name + (mode.InBattle ? " (battle)" : mode.MatchOver ? " (match over)" : " (placement)")
                    + " brush " + (mode.Brush.IsBlocked ? "locked" : "free") + ", curtains " + (mode.CurtainController.AreCurtainsClosed ? "closed" : "open"));
                foreach (Team t in new[] { Team.Red, Team.Blue })
                    lines.Add("  " + t + ": " + string.Join(", ", mode.TeamLayouts.GetTeamLayout(t).Select(u =>
                        (u.m_unitBlueprint == null ? "?" : u.m_unitBlueprint.Entity.Name) + "@" + u.m_position.x.ToString(CultureInfo.InvariantCulture) + "," + u.m_position.z.ToString(CultureInfo.InvariantCulture))));
            }
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType(typeof(TMP_Text)).Cast<TMP_Text>())
                lines.Add("  cell \"" + t.text + "\" at " + ((RectTransform)t.transform).position);
            lines.Add("completed: " + string.Join(", ", CampaignPlayerDataHolder.CompletedLevels));
            return string.Join("\n", lines);
        }

        /// <summary>What the plug-in drew in the last frame.</summary>
        public string Drawn()
        {
            // Buttons and empty texts are left out; each line gives the kind and rect of a draw,
            // then its text.
            return string.Join("\n", GUI.drawn.Where(d => d.kind != "button" && !string.IsNullOrEmpty(d.text)).Select(d => "  [" + d.kind + " " + d.rect + "] " + d.text));
        }
    }
}
