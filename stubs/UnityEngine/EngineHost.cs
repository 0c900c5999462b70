// Stand-in for the Unity engine (UnityEngine): the player loop (EngineHost, driven by the player program), Time and
// Screen; no renderer, only what the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Runs one frame on demand. Frame adds deltaTime to the shared clock, then sends Start to
    /// behaviours that are on (repeating while any start), then Update, frame-waiting coroutines,
    /// LateUpdate and OnGUI. After that come end-of-frame coroutines, queued destroys, any
    /// requested scene reload, the input reset and finally any requested quit. Messages are found
    /// by name through reflection and cached per type, and exceptions they throw are logged instead
    /// of passed on. Destroying an object sends OnDisable and OnDestroy through its whole tree
    /// before it is marked gone.
    /// </summary>
    public class Time
    {
        private static double _time;

        public static float time => (float)_time;
        /// <summary>
        /// Equal to time, because there is no time scale here, while Unity's time and deltaTime
        /// follow Time.timeScale.
        /// </summary>
        public static float unscaledTime => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)_time;
        public static double realtimeSinceStartupAsDouble => _time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            _time += dt;
            frameCount++;
        }
    }

    public sealed class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static float dpi => 0f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; }

        /// <summary>
        /// The new size applies at once, whereas Unity switches resolution only after the current
        /// frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    /// <summary>The host's side of the player loop: the player program sets it up and runs frames.</summary>
    public static class EngineHost
    {
        internal static readonly HashSet<GameObject> gameObjects = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static bool sceneLoadRequested;
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static Action _sceneLoader;
        private static bool _hasQuit;

        /// <summary>Set by Application.Quit(); the quit itself runs at the end of the frame.</summary>
        public static bool QuitRequested { get; internal set; }

        public static void SetDataPath(string dir) => Application.DataPath = dir;

        public static void SetEditor() => Application.isEditor = true;

        public static void SetScreen(int width, int height) => Screen.SetResolution(width, height, Screen.fullScreenMode);

        public static void SetSceneLoader(Action loadScene) => _sceneLoader = loadScene;

        public static IEnumerable<MonoBehaviour> AllBehaviours() => behaviours.Where(b => !b.destroyed).ToArray();

        public static void SetMousePosition(Vector2 screenPos) => Mouse.current.SetPosition(screenPos);

        public static void SetMouseButton(int button, bool down) => Mouse.current.Button(button).Set(down);

        public static void AddScroll(Vector2 delta) => Mouse.current.scroll.value += delta;

        public static void PressKey(string keyName) => Keyboard.current.Key(keyName).Tap();

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            for (bool any = true; any;)
            {
                any = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (!b.started && b.isOn)
                    {
                        b.started = any = true;
                        Send(b, "Start");
                    }
            }
            // No FixedUpdate is sent, unlike Unity, which calls it on a fixed timestep.
            SendToStarted("Update");
            StepCoroutines(false);
            SendToStarted("LateUpdate");

            var guis = new List<(object Owner, Action OnGui)>();
            foreach (MonoBehaviour b in behaviours)
                if (b.started && b.isOn && Message(b.GetType(), "OnGUI") is MethodInfo onGui)
                    guis.Add((b, () => onGui.Invoke(b, null)));
            GuiHost.RunFrame(guis);

            StepCoroutines(true);
            ProcessDestroyQueue();
            if (sceneLoadRequested) ReloadScene();
            Mouse.current.EndFrame();
            Keyboard.current.EndFrame();
            if (QuitRequested && !_hasQuit && !Quit()) QuitRequested = false;
        }

        /// <summary>Asks the wantsToQuit handlers; if none refuses, sends OnApplicationQuit, raises quitting and
        /// destroys every object like Unity. Returns whether it quit.</summary>
        public static bool Quit()
        {
            if (_hasQuit) return true;
            if (!Application.AskWantsToQuit()) return false;
            _hasQuit = QuitRequested = true;
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject go in gameObjects.ToArray())
                if (go.transform.parent is null) DestroyGameObject(go);
            ProcessDestroyQueue();
            return true;
        }

        // Awake once the object is active, then OnEnable/OnDisable whenever the active-and-enabled state changes.
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy && !b.isOn) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            bool on = b.isActiveAndEnabled;
            if (on == b.isOn) return;
            b.isOn = on;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(GameObject root)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true)) Refresh(b);
        }

        internal static void QueueDestroy(Object obj) => DestroyQueue.Add(obj);

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) Coroutines.Add(c);
            return c;
        }

        // Runs until the next yield; a yielded IEnumerator runs as a sub-coroutine, its caller resumes when it ends.
        private static void Step(Coroutine c)
        {
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0) continue;
                    c.done = true;
                    return;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitingFor = top.Current;
                c.yieldFrame = Time.frameCount;
                return;
            }
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                // Any yield not listed here, WaitForSeconds included, resumes on the next frame,
                // whereas Unity waits out the seconds.
                bool ready = c.waitingFor switch
                {
                    WaitForEndOfFrame => endOfFrame,
                    _ when endOfFrame => false,
                    AsyncOperation op => op.isDone,
                    Coroutine other => other.done,
                    _ => c.yieldFrame < Time.frameCount
                };
                if (ready) Step(c);
            }
            Coroutines.RemoveAll(c => c.done);
        }

        private static void ProcessDestroyQueue()
        {
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object o in batch)
                {
                    if (o.destroyed) continue;
                    if (o is GameObject go) DestroyGameObject(go);
                    else if (o is Component c) DestroyComponent(c);
                    else o.destroyed = true;
                }
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        // OnDisable/OnDestroy for the whole tree (parents first) while it still exists, then it is gone.
        private static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            var tree = go.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in tree) t.gameObject.destroyPending = true;
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour b) SendDestroyMessages(b);
            foreach (Transform t in tree)
            {
                foreach (Component c in t.gameObject.components) c.destroyed = true;
                t.gameObject.destroyed = true;
                gameObjects.Remove(t.gameObject);
            }
            go.transform.AttachTo(null);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b) SendDestroyMessages(b);
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        private static void SendDestroyMessages(MonoBehaviour b)
        {
            if (b.destroyed) return;
            if (b.isOn)
            {
                b.isOn = false;
                Send(b, "OnDisable");
            }
            if (b.awoken) Send(b, "OnDestroy");
        }

        private static void ReloadScene()
        {
            sceneLoadRequested = false;
            foreach (GameObject go in gameObjects.ToArray())
                if (go.transform.parent is null && !go.dontDestroyOnLoad) DestroyGameObject(go);
            ProcessDestroyQueue();
            _sceneLoader?.Invoke();
        }

        private static void SendToStarted(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.isOn) Send(b, message);
        }

        private static void Send(MonoBehaviour b, string message)
        {
            // The return value is dropped, so a Start declared as IEnumerator runs none of its
            // body, whereas Unity starts it as a coroutine.
            if (Message(b.GetType(), message) is MethodInfo m) Invoke(b, m, null);
        }

        private static void Invoke(MonoBehaviour b, MethodInfo m, object[] args)
        {
            try { m.Invoke(b, args); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        // Unity's message lookup: a method of that name (any access) declared by the script class or its bases.
        private static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, name)] = found;
        }

        private static void LogException(Exception e)
        {
            Console.Error.WriteLine(e);
            Application.RaiseLog(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
        }
    }
}
