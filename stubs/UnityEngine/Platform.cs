// Stand-in for the Unity engine (UnityEngine): application, logging, PlayerPrefs, JsonUtility, Resources, system
// info; no device, only what the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
    public enum BatteryStatus { Unknown = 0, Charging = 1, Discharging = 2, NotCharging = 3, Full = 4 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>The data folder; EngineHost.SetDataPath sets it.</summary>
        internal static string DataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVio");

        public static string persistentDataPath => DataPath;
        public static bool isMobilePlatform => false;
        /// <summary>The editor is the other host the game names; EngineHost.SetEditor makes the player stand for it.</summary>
        public static bool isEditor { get; internal set; }
        /// <summary>
        /// Fixed to the Linux player whatever the host system, and version below is a fixed string,
        /// unlike Unity, which reports the running platform and the project's version.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0.0";
        public static int targetFrameRate { get; set; } = -1;

        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event LogCallback logMessageReceived;

        public static void Quit() => EngineHost.QuitRequested = true;

        /// <summary>For EngineHost.Quit: false as soon as one wantsToQuit handler refuses.</summary>
        internal static bool AskWantsToQuit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler()) return false;
            return true;
        }

        /// <summary>For EngineHost.Quit, once the behaviours had OnApplicationQuit.</summary>
        internal static void RaiseQuitting()
        {
            quitting?.Invoke();
            PlayerPrefs.Save();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
            => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>
        /// No prompt is shown: the returned operation is already done and only WebCam counts as
        /// granted, unlike Unity, which asks the user on platforms that need it.
        /// </summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) => new AsyncOperation();
        public static bool HasUserAuthorization(UserAuthorization mode) => mode == UserAuthorization.WebCam;
    }

    public static class Debug
    {
        /// <summary>
        /// Fixed at false even while isEditor is set, unlike Unity, where it is true in the Editor
        /// and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(message, LogType.Log, Console.Out);
        public static void LogWarning(object message) => Write(message, LogType.Warning, Console.Error);
        public static void LogError(object message) => Write(message, LogType.Error, Console.Error);

        static void Write(object message, LogType type, TextWriter to)
        {
            string text = message?.ToString() ?? "Null";
            to.WriteLine(text);
            Application.RaiseLog(text, type == LogType.Error ? new System.Diagnostics.StackTrace(2, true).ToString() : "", type);
        }
    }

    public static class SystemInfo
    {
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        public static float batteryLevel => -1f;
        public static string deviceModel => Environment.MachineName;
    }

    /// <summary>Kept in persistentDataPath/playerprefs.json, read at first use.</summary>
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        static Dictionary<string, object> _values;
        static string _loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null && _loadedFrom == FilePath) return _values;
                _values = new Dictionary<string, object>();
                _loadedFrom = FilePath;
                if (File.Exists(FilePath))
                {
                    var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Options);
                    foreach (var p in store.ints) _values[p.Key] = p.Value;
                    foreach (var p in store.floats) _values[p.Key] = p.Value;
                    foreach (var p in store.strings) _values[p.Key] = p.Value;
                }
                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (_values == null) return;
            var store = new Store();
            foreach (var p in _values)
            {
                if (p.Value is int i) store.ints[p.Key] = i;
                else if (p.Value is float f) store.floats[p.Key] = f;
                else store.strings[p.Key] = (string)p.Value;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(store, Options));
        }
    }

    /// <summary>
    /// Unity's rules: instance fields that are public or [SerializeField] (not readonly, not [NonSerialized]) of
    /// serializable types; enums as ints; null strings written as "", null arrays as [], null nested objects as
    /// their defaults; fields missing from the JSON keep their values.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(writer, obj, obj.GetType());
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            JsonDocument document;
            try { document = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                return (T)ReadValue(document.RootElement, typeof(T), null);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly
                        && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType))
                        yield return f;
        }

        static Type ElementType(Type t)
            => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            var element = ElementType(t);
            if (element != null) return ElementType(element) == null && Serializable(element);
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
            // Fields that hold a UnityEngine.Object, such as a component, usually fail this test
            // and are skipped, unlike Unity, which writes them as an instance ID.
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type type)
        {
            w.WriteStartObject();
            foreach (var f in Fields(type))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(value));
            else if (t == typeof(float)) w.WriteNumberValue((float)value);
            else if (t == typeof(double)) w.WriteNumberValue((double)value);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (t == typeof(char)) w.WriteNumberValue((char)value);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (ElementType(t) is Type element)
            {
                w.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(w, item, element);
                w.WriteEndArray();
            }
            else WriteObject(w, value ?? Activator.CreateInstance(t, true), t);
        }

        static object ReadValue(JsonElement e, Type t, object current)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return current;
                case JsonValueKind.String:
                    return t == typeof(string) ? e.GetString() : current;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return t == typeof(bool) ? e.GetBoolean() : current;
                case JsonValueKind.Number:
                    if (t.IsEnum) return Enum.ToObject(t, e.TryGetInt64(out long n) ? n : (long)e.GetDouble());
                    if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture);
                    if (t == typeof(bool)) return e.GetDouble() != 0;
                    if (t.IsPrimitive) return Convert.ChangeType(e.TryGetInt64(out long l) ? l : Math.Truncate(e.GetDouble()), t, CultureInfo.InvariantCulture);
                    return current;
                case JsonValueKind.Array:
                    var element = ElementType(t);
                    if (element == null) return current;
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    foreach (var item in e.EnumerateArray())
                        list.Add(ReadValue(item, element, element.IsValueType ? Activator.CreateInstance(element) : null));
                    if (!t.IsArray) return list;
                    var array = Array.CreateInstance(element, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                case JsonValueKind.Object:
                    if (t.IsPrimitive || t.IsEnum || t == typeof(string) || ElementType(t) != null) return current;
                    object target = current ?? Activator.CreateInstance(t, true);
                    foreach (var f in Fields(t))
                        if (e.TryGetProperty(f.Name, out var property))
                            f.SetValue(target, ReadValue(property, f.FieldType, f.GetValue(target)));
                    return target;
            }
            return current;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
    }

    /// <summary>Files under a Resources folder beside the game (AppContext.BaseDirectory/Resources).</summary>
    public static class Resources
    {
        static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly string[] TextExtensions = { ".txt", ".md", ".json", ".bytes", ".csv", ".xml", ".html", ".yaml" };
        static readonly Dictionary<string, Mesh> Builtin = new Dictionary<string, Mesh>();

        public static T Load<T>(string path) where T : Object
        {
            string folder = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(folder)) return null;
            string name = Path.GetFileName(path);
            foreach (var file in Directory.GetFiles(folder, name + ".*").OrderBy(f => f, StringComparer.Ordinal))
                if (Path.GetFileNameWithoutExtension(file) == name && FromFile<T>(file) is T asset)
                    return asset;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = Path.Combine(Root, path);
            if (!Directory.Exists(folder)) return new T[0];
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(FromFile<T>).Where(a => a != null).ToArray();
        }

        static T FromFile<T>(string file) where T : Object
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            Object asset = null;
            // Only text files with the listed extensions and .png images load, so a .jpg or other
            // picture gives null here, while Unity imports those as Texture2D too.
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)) && TextExtensions.Contains(extension))
                asset = new TextAsset(File.ReadAllBytes(file));
            else if (typeof(T).IsAssignableFrom(typeof(Texture2D)) && extension == ".png")
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file))) asset = texture;
            }
            // Fonts, audio and models have no stand-in: they load as missing art.
            if (asset != null) asset.name = Path.GetFileNameWithoutExtension(file);
            return asset as T;
        }

        /// <summary>Unity's built-in primitive meshes: "Cube.fbx", "Cylinder.fbx", "Plane.fbx", "Quad.fbx".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Mesh)) return null;
            if (Builtin.TryGetValue(path, out var cached) && cached != null) return cached as T;
            var mesh = Mesh.Primitive(Path.GetFileNameWithoutExtension(path));
            Builtin[path] = mesh;
            return mesh as T;
        }
    }
}
