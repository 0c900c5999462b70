// Stand-in for the Unity player (the host program): sets the data folder and the preferences, runs the game's
// [RuntimeInitializeOnLoadMethod]s, loads "the scene" (a MainCamera and the GameBootstrap object) and runs
// frames driven by a script, one command a line. No renderer: `screen` prints what the IMGUI drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using PribeVio.Game;
using PribeVio.Simulation.Core;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        /// <summary>
        /// Each frame advances game time by exactly this step, however long the frame takes to run,
        /// whereas the Unity player's deltaTime follows the clock. "wait" uses steps of at most
        /// 0.25 s instead, so "wait 0.6" runs frames of 0.25, 0.25 and 0.1.
        /// </summary>
        private const float FrameStep = 1f / 60f;

        public static int Main(string[] args)
        {
            string data = null, script = null;
            var prefs = new List<(string Key, string Value)>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--pref" && i + 1 < args.Length)
                {
                    string pref = args[++i];
                    int eq = pref.IndexOf('=');
                    if (eq <= 0) return Fail("--pref wants key=value: " + pref);
                    prefs.Add((pref.Substring(0, eq), pref.Substring(eq + 1)));
                }
                else if (args[i] == "--editor") EngineHost.SetEditor();
                else if (args[i].StartsWith("-") && !args[i].StartsWith("--")) continue; // a Unity-style flag the game reads itself
                else if (script == null) script = args[i];
                else return Fail("unknown argument: " + args[i]);
            }
            if (data == null) return Fail("usage: UnityPlayer --data DIR [--editor] [--pref key=value ...] [SCRIPT]");

            Directory.CreateDirectory(data);
            EngineHost.SetDataPath(Path.GetFullPath(data));
            foreach (var (key, value) in prefs) SetPref(key, value);
            RunInitializeMethods(typeof(GameBootstrap).Assembly);
            EngineHost.SetSceneLoader(LoadScene);
            LoadScene();

            using TextReader input = script == null ? Console.In : new StreamReader(script);
            int code = RunScript(input);
            if (!EngineHost.QuitRequested) EngineHost.Quit();
            return code;
        }

        private static void SetPref(string key, string value)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) PlayerPrefs.SetInt(key, i);
            else if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) PlayerPrefs.SetFloat(key, f);
            else PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
        }

        private static void RunInitializeMethods(Assembly assembly)
        {
            // Every marked method runs once, before the scene exists, whatever load type its
            // attribute names. In Unity the default type runs after the first scene has loaded and
            // its objects have woken.
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null);
            foreach (var method in methods) method.Invoke(null, null);
        }

        /// <summary>The scene as Unity would load it: the main camera, then the object holding GameBootstrap.</summary>
        private static void LoadScene()
        {
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.transform.position = new Vector3(0f, 1f, -10f);

            // Serialized fields are set before Awake, as the scene's deserialization does.
            var game = new GameObject("Game");
            game.SetActive(false);
            var bootstrap = game.AddComponent<GameBootstrap>();
            var theme = ScriptableObject.CreateInstance<VillageTheme>();
            // The scene's material assets do not exist here. Each Material field of the theme gets
            // a blank material named after the field, and fields of other types keep their
            // defaults.
            foreach (var field in typeof(VillageTheme).GetFields().Where(f => f.FieldType == typeof(Material)))
                field.SetValue(theme, new Material((Material)null) { name = field.Name });
            typeof(GameBootstrap).GetField("_theme", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(bootstrap, theme);
            game.SetActive(true);
        }

        private static int RunScript(TextReader input)
        {
            string line;
            while (!EngineHost.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
                string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (command)
                {
                    case "frames":
                        for (int i = int.Parse(rest, CultureInfo.InvariantCulture); i > 0 && !EngineHost.QuitRequested; i--) Frame();
                        break;
                    case "wait":
                        for (float left = float.Parse(rest, CultureInfo.InvariantCulture); left > 0f && !EngineHost.QuitRequested; left -= 0.25f)
                            EngineHost.Frame(Mathf.Min(0.25f, left));
                        break;
                    case "screen":
                        foreach (var record in GuiHost.LastRepaint)
                        {
                            Rect r = record.ScreenRect;
                            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-9} [{1:0},{2:0} {3:0}x{4:0}]{5} {6}",
                                record.Kind, r.x, r.y, r.width, r.height, record.Enabled ? "" : " (off)", record.Text.Replace("\n", " | ")));
                        }
                        break;
                    case "click" when words.Length == 2 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                      && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                        Click(new Vector2(x, y));
                        break;
                    case "click":
                        var target = GuiHost.LastRepaint.FirstOrDefault(r => r.Kind != "label" && r.Kind != "box" && r.Text != null && r.Text.Contains(rest));
                        if (target.Text == null) return Fail("click: no control shows \"" + rest + "\"");
                        Click(target.ScreenRect.center);
                        break;
                    case "drag":
                        float[] p = words.Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                        if (p.Length != 4) return Fail("drag wants X1 Y1 X2 Y2");
                        Drag(new Vector2(p[0], p[1]), new Vector2(p[2], p[3]));
                        break;
                    case "wheel":
                        float[] w = words.Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        if (w.Length != 3) return Fail("wheel wants X Y N");
                        Wheel(new Vector2(w[0], w[1]), w[2]);
                        break;
                    case "key":
                        EngineHost.PressKey(rest);
                        GuiHost.QueueKey(rest);
                        Frame();
                        Frame();
                        break;
                    case "type":
                        GuiHost.TypeText(rest);
                        Frame();
                        break;
                    case "tile":
                        var camera = Camera.main;
                        if (camera == null || words.Length != 2) return Fail("tile: no main camera, or not X Y");
                        Vector3 world = WorldSpace.TileCenter(new GridPos(int.Parse(words[0]), int.Parse(words[1])));
                        Vector3 screen = camera.WorldToScreenPoint(world);
                        if (screen.z <= 0f) return Fail("tile: the tile is behind the camera");
                        Click(new Vector2(screen.x, Screen.height - screen.y));
                        break;
                    case "quit":
                        // A refused quit (wantsToQuit) keeps the game running until it calls Application.Quit itself.
                        if (!EngineHost.Quit())
                            while (!EngineHost.QuitRequested) Frame();
                        return 0;
                    default:
                        return Fail("unknown command: " + line);
                }
            }
            return 0;
        }

        private static void Frame() => EngineHost.Frame(FrameStep);

        /// <summary>A press and a release at a GUI point (y from the top), one frame each.</summary>
        private static void Click(Vector2 gui)
        {
            Press(gui);
            Release(gui);
        }

        private static void Drag(Vector2 from, Vector2 to)
        {
            Press(from);
            const int Steps = 8;
            Vector2 last = from;
            for (int i = 1; i <= Steps; i++)
            {
                Vector2 at = Vector2.Lerp(from, to, i / (float)Steps);
                EngineHost.SetMousePosition(ToScreen(at));
                GuiHost.QueueMouseDrag(at, at - last);
                last = at;
                Frame();
            }
            Release(to);
        }

        /// <summary>N wheel notches at a GUI point, one frame: N > 0 turns towards the player (IMGUI scrolls down;
        /// the Input System's scroll y is the opposite sign, so it zooms out).</summary>
        private static void Wheel(Vector2 gui, float notches)
        {
            EngineHost.SetMousePosition(ToScreen(gui));
            GuiHost.QueueScroll(gui, new Vector2(0f, notches));
            EngineHost.AddScroll(new Vector2(0f, -notches));
            Frame();
        }

        private static void Press(Vector2 gui)
        {
            EngineHost.SetMousePosition(ToScreen(gui));
            Frame();
            EngineHost.SetMouseButton(0, true);
            GuiHost.QueueMouseDown(gui, 0);
            Frame();
        }

        private static void Release(Vector2 gui)
        {
            EngineHost.SetMousePosition(ToScreen(gui));
            EngineHost.SetMouseButton(0, false);
            GuiHost.QueueMouseUp(gui, 0);
            Frame();
            Frame();
        }

        private static Vector2 ToScreen(Vector2 gui) => new Vector2(gui.x, Screen.height - gui.y);

        private static int Fail(string message)
        {
            Console.Error.WriteLine("UnityPlayer: " + message);
            return 1;
        }
    }
}
