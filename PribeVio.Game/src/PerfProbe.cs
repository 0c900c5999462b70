/*
 * Shows a debug overlay with the frame rate, averaged main-thread, render-thread and GPU times,
 * and render counters. Its buttons switch shadows, render scale, some world views, the map decor,
 * the OnGUI interface and the target frame rate, and in debug builds they start a timed profiler
 * capture. One live instance is kept in a static field so that Toggle can open or close it from
 * anywhere. Opening starts three profiler recorders; closing, like destruction, disposes them and
 * puts the render scale back on its first step. Update folds frame timings into one-second
 * averages that OnGUI prints.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using Unity.Profiling;

namespace PribeVio.Game
{
    /// <summary>
    /// Le compteur de vitesse : images par seconde, temps des fils et de la
    /// carte graphique, avec des bascules pour isoler ce qui coûte.
    /// </summary>
    public sealed class PerfProbe : MonoBehaviour
    {
        private const float PanelWidth = 260f;
        private const float AverageSeconds = 1f;
        private const float RecordSeconds = 10f;

        /// <summary>
        /// The scale button cycles through these values, and index 0 is also the value
        /// RestoreRenderScale writes back, so the order runs 0.8, 0.65, 0.5, 1, then 0.8 again.
        /// </summary>
        private static readonly float[] RenderScales = { 0.8f, 0.65f, 0.5f, 1f };

        /// <summary>
        /// Set by Initialize and cleared in OnDestroy only if it still points to this object;
        /// Toggle does nothing while it is null.
        /// </summary>
        private static PerfProbe _instance;
        private bool _open;
        /// <summary>
        /// A one-slot buffer reused every frame for the latest frame timing, so no array is
        /// allocated per frame.
        /// </summary>
        private readonly FrameTiming[] _timings = new FrameTiming[1];

        private int _frames;
        private float _elapsed;
        private double _sumMain;
        private double _sumRender;
        private double _sumGpu;
        private float _fps;
        private double _main;
        private double _render;
        private double _gpu;

        private ProfilerRecorder _drawCalls;
        private ProfilerRecorder _setPass;
        private ProfilerRecorder _triangles;
        private bool _fps60;
        private int _scaleIndex;
        private bool _shadows = true;
        private bool _evtador = true;
        private bool _buildings = true;
        private bool _decor = true;
        private bool _interface = true;
        private LightShadows _sunShadows;
        /// <summary>
        /// A negative value means no profiler capture is running; otherwise it holds the unscaled
        /// time at which Update stops the capture.
        /// </summary>
        private float _recordEnd = -1f;
        private GUIStyle _text;

        public static void Toggle()
        {
            if (_instance != null)
            {
                _instance.SetOpen(!_instance._open);
            }
        }

        public void Initialize(GameBootstrap game)
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            DisposeRecorders();
            RestoreRenderScale();
        }

        private void SetOpen(bool open)
        {
            _open = open;
            _frames = 0;
            _elapsed = 0f;
            // Resetting the accumulators here makes the first average after opening cover only
            // frames seen while the panel is open.
            _sumMain = _sumRender = _sumGpu = 0;
            if (open)
            {
                // The counter recorders run only while the panel is open; SetOpen(false) and
                // OnDestroy dispose them.
                _drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
                _setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
                _triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            }
            else
            {
                DisposeRecorders();
                RestoreRenderScale();
            }
        }

        /// <summary>Remet l'échelle de rendu sur son premier cran.</summary>
        private void RestoreRenderScale()
        {
            // When the button was never pressed there is nothing to undo, so the pipeline asset is
            // left untouched.
            if (_scaleIndex == 0)
            {
                return;
            }
            _scaleIndex = 0;
            RenderScale = RenderScales[0];
        }

        private void DisposeRecorders()
        {
            _drawCalls.Dispose();
            _setPass.Dispose();
            _triangles.Dispose();
        }

        private void Update()
        {
            // This runs before the open test, so a capture still ends after ten seconds even if
            // the panel was closed in the meantime.
            if (_recordEnd > 0f && Time.unscaledTime >= _recordEnd)
            {
                StopRecording();
            }
            if (!_open)
            {
                return;
            }
            FrameTimingManager.CaptureFrameTimings();
            // GetLatestTimings returns how many timings it wrote; when it writes none, this frame
            // adds nothing to the sums.
            if (FrameTimingManager.GetLatestTimings(1, _timings) > 0)
            {
                _sumMain += _timings[0].cpuMainThreadFrameTime;
                _sumRender += _timings[0].cpuRenderThreadFrameTime;
                _sumGpu += _timings[0].gpuFrameTime;
            }
            _frames++;
            _elapsed += Time.unscaledDeltaTime;
            // Once a second has passed, the window is averaged and restarted: for example, 45
            // frames over 1.02 s give 44.1 img/s, and each timing sum is divided by 45.
            if (_elapsed >= AverageSeconds)
            {
                _fps = _frames / _elapsed;
                _main = _sumMain / _frames;
                _render = _sumRender / _frames;
                _gpu = _sumGpu / _frames;
                _frames = 0;
                _elapsed = 0f;
                _sumMain = _sumRender = _sumGpu = 0;
            }
        }

        private void OnGUI()
        {
            if (!_open)
            {
                return;
            }

            GUI.matrix = UiBlocker.Matrix;
            // Unity draws lower depths on top, so the pause menu at -50 covers this panel at -20.
            GUI.depth = -20;
            if (_text == null)
            {
                _text = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = false };
            }

            var width = UiBlocker.Width;
            // The panel is taller in debug builds to make room for the recording button.
            var area = new Rect(width - PanelWidth - 10f, 90f, PanelWidth, Debug.isDebugBuild ? 410f : 380f);
            UiBlocker.Register(area);
            GUI.Box(area, GUIContent.none);

            GUI.Box(area, GUIContent.none);
            var x = area.x + 10f;
            var y = area.y + 8f;
            var w = area.width - 20f;
            // Before the first average _fps is 0; the Max guard turns that into 1000/0.01 = 100000
            // ms instead of a division by zero.
            Line(ref y, x, w, $"{_fps:0.0} img/s   ({1000f / Mathf.Max(_fps, .01f):0} ms par image)");
            Line(ref y, x, w, $"Fil principal : {_main:0.0} ms");
            Line(ref y, x, w, $"Fil de rendu : {_render:0.0} ms");
            // A GPU time of zero is shown as not measured rather than as 0.0 ms.
            Line(ref y, x, w, _gpu > 0 ? $"Carte graphique : {_gpu:0.0} ms" : "Carte graphique : non mesurée");
            if (_drawCalls.Valid && _drawCalls.LastValue > 0)
            {
                // Integer division shows triangles in thousands rounded down, so 12345 becomes 12
                // k.
                Line(ref y, x, w, $"Dessins {_drawCalls.LastValue} · SetPass {_setPass.LastValue} · {_triangles.LastValue / 1000} k tri.");
            }

            y += 6f;
            if (Button(ref y, x, w, "Ombres : " + (_shadows ? "oui" : "non")))
            {
                SetShadows(!_shadows);
            }
            if (Button(ref y, x, w, $"Échelle de rendu : {RenderScale:0.##}"))
            {
                // Moves to the next step, wrapping after the last one, and applies it through the
                // reflection-based property.
                _scaleIndex = (_scaleIndex + 1) % RenderScales.Length;
                RenderScale = RenderScales[_scaleIndex];
            }
            if (Button(ref y, x, w, "Evtador : " + (_evtador ? "oui" : "non")))
            {
                _evtador = !_evtador;
                GetComponent<MimoView>()?.SetRenderersVisible(_evtador);
            }
            if (Button(ref y, x, w, "Bâtiments : " + (_buildings ? "oui" : "non")))
            {
                _buildings = !_buildings;
                GetComponent<BuildingView>()?.SetRenderersVisible(_buildings);
            }
            if (Button(ref y, x, w, "Décor de la carte : " + (_decor ? "oui" : "non")))
            {
                _decor = !_decor;
                MapView.DrawDecor = _decor;
            }
            if (Button(ref y, x, w, "Interface et étiquettes : " + (_interface ? "oui" : "non")))
            {
                _interface = !_interface;
                SetInterface(_interface);
            }
            if (Button(ref y, x, w, $"Cible : {(_fps60 ? 60 : 30)} img/s"))
            {
                _fps60 = !_fps60;
                Application.targetFrameRate = _fps60 ? 60 : 30;
            }
            if (Debug.isDebugBuild)
            {
                // While a capture runs, the label changes and the _recordEnd test keeps another
                // click from restarting it.
                if (Button(ref y, x, w, _recordEnd > 0f ? "Enregistrement en cours…" : "Enregistrer le profil (10 s)")
                    && _recordEnd < 0f)
                {
                    StartRecording();
                }
            }
            if (Button(ref y, x, w, "Fermer"))
            {
                // The interface is switched back on before closing; otherwise the other OnGUI
                // panels would stay disabled with no visible button to bring them back.
                if (!_interface)
                {
                    _interface = true;
                    SetInterface(true);
                }
                SetOpen(false);
            }
        }

        // Lue et écrite par réflexion : seul un pipeline qui expose
        // renderScale a une échelle de rendu réglable.
        private static float RenderScale
        {
            get
            {
                // Looks up a renderScale property on the current pipeline asset; with no pipeline
                // or no such property, the getter reports 1 and the setter does nothing.
                var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                var property = pipeline != null ? pipeline.GetType().GetProperty("renderScale") : null;
                return property != null ? (float)property.GetValue(pipeline) : 1f;
            }
            set
            {
                var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                var property = pipeline?.GetType().GetProperty("renderScale");
                property?.SetValue(pipeline, value);
            }
        }

        private void Line(ref float y, float x, float width, string text)
        {
            GUI.Label(new Rect(x, y, width, 18f), text, _text);
            y += 18f;
        }

        private static bool Button(ref float y, float x, float width, string text)
        {
            var clicked = GUI.Button(new Rect(x, y, width, 26f), text);
            y += 30f;
            return clicked;
        }

        // Les fichiers du profileur grossissent vite : l'enregistrement
        // s'arrête de lui-même après dix secondes.
        private void StartRecording()
        {
            // The capture is written as a binary log named profil in the application's persistent
            // data folder.
            Profiler.logFile = Path.Combine(Application.persistentDataPath, "profil");
            Profiler.enableBinaryLog = true;
            Profiler.enabled = true;
            _recordEnd = Time.unscaledTime + RecordSeconds;
        }

        private void StopRecording()
        {
            Profiler.enabled = false;
            Profiler.enableBinaryLog = false;
            Profiler.logFile = "";
            _recordEnd = -1f;
        }

        private void SetShadows(bool on)
        {
            // Falls back to any Light in the scene when RenderSettings has no sun; with no light
            // at all, the toggle changes nothing, not even _shadows.
            var sun = RenderSettings.sun != null ? RenderSettings.sun : FindAnyObjectByType<Light>();
            if (sun == null)
            {
                return;
            }
            if (!on)
            {
                // The current shadow mode is saved before shadows are switched off, so switching
                // them back on restores that mode.
                _sunShadows = sun.shadows;
            }
            _shadows = on;
            sun.shadows = on ? _sunShadows : LightShadows.None;
        }

        private void SetInterface(bool on)
        {
            // Coupe tout composant qui dessine par OnGUI, sauf la sonde
            // elle-même et les vues du monde.
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                // The probe itself, the bootstrap, the world views, the music and the camera are
                // left running.
                if (behaviour == this || behaviour is GameBootstrap || behaviour is MimoView
                    || behaviour is BuildingView || behaviour is MapView || behaviour is SkyView
                    || behaviour is MusicPlayer || behaviour is CameraController)
                {
                    continue;
                }
                // Of the other components on this GameObject, only those whose type has an OnGUI
                // method are toggled, and a disabled MonoBehaviour gets no OnGUI calls.
                var method = behaviour.GetType().GetMethod("OnGUI",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                if (method != null)
                {
                    behaviour.enabled = on;
                }
            }
        }
    }
}
