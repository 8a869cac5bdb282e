// Stand-in for the engine's runtime services (UnityEngine, UnityEngine.SceneManagement): Time, Debug
// (standard error), Input (keys set by the host or a test), Application, Screen (1920x1080),
// PlayerPrefs (a file), Resources, scene loading and asset bundles kept in memory by path.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
        }
        internal static void Reset()
        {
            time = deltaTime = unscaledTime = 0;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception e) { Console.Error.WriteLine("Exception: " + e); }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    /// <summary>What is pressed between frames is down for the whole next frame only.</summary>
    internal class Presses<T>
    {
        readonly HashSet<T> pressed = new HashSet<T>();
        readonly HashSet<T> down = new HashSet<T>();
        public Presses()
        {
            Engine.FrameStarted += () => { down.Clear(); down.UnionWith(pressed); pressed.Clear(); };
        }
        public void Press(T item) { pressed.Add(item); }
        public bool IsDown(T item) { return down.Contains(item); }
    }

    /// <summary>Keys pressed by the host or a test are down for one frame.</summary>
    public static class Input
    {
        static readonly Presses<KeyCode> keys = new Presses<KeyCode>();
        public static void PressKey(KeyCode key) { keys.Press(key); }
        public static bool GetKeyDown(KeyCode key) { return keys.IsDown(key); }
    }

    public static class Application
    {
        internal static bool quitRequested;
        public static bool isQuitting { get { return quitRequested; } }
        /// <summary>
        /// Unity closes the player; this only raises the flag that isQuitting reports.
        /// </summary>
        public static void Quit() { quitRequested = true; }
        public static string streamingAssetsPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets"); } }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>Kept in a file, one "key\ttype\tvalue" line each; tests may set the path.</summary>
    public static class PlayerPrefs
    {
        static string filePath;
        static Dictionary<string, object> values;

        public static string path
        {
            get { return filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hole-city", "PlayerPrefs.txt"); }
            set { filePath = value; values = null; }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(path)) return values;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(new[] { '\t' }, 3);
                    if (parts.Length < 3) continue;
                    string text = parts[2].Replace("\\n", "\n");
                    values[parts[0]] = parts[1] == "int" ? (object)int.Parse(text) : text;
                }
                return values;
            }
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static int GetInt(string key) { object v; return Values.TryGetValue(key, out v) && v is int ? (int)v : 0; }
        public static string GetString(string key) { object v; return Values.TryGetValue(key, out v) && v is string ? (string)v : string.Empty; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value; }
        public static void DeleteKey(string key) { Values.Remove(key); }
        /// <summary>
        /// Changes reach the file only through this call; Unity also writes PlayerPrefs to disk
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, Values.Select(p => p.Key + "\t" + (p.Value is int ? "int" : "string") + "\t" + p.Value.ToString().Replace("\n", "\\n")));
        }
    }

    /// <summary>Assets under a Resources folder, put there by the host.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static void Add(string path, Object asset) { assets[path] = asset; }
        public static Object Load(string path) { Object asset; return assets.TryGetValue(path, out asset) ? asset : null; }
    }

    public class AssetBundleManifest : Object
    {
        readonly string[] bundles;
        public AssetBundleManifest(params string[] bundles) { this.bundles = bundles; }
        public string[] GetAllAssetBundles() { return (string[])bundles.Clone(); }
    }

    /// <summary>A bundle of named assets; the build's bundle files are kept in memory by path.</summary>
    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> files = new Dictionary<string, AssetBundle>();
        static readonly HashSet<string> loaded = new HashSet<string>();
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Writes a bundle "file" (the build step): asset names are lower-case asset paths.</summary>
        public static void Write(string path, IDictionary<string, Object> content)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (KeyValuePair<string, Object> pair in content) bundle.assets[pair.Key.ToLowerInvariant()] = pair.Value;
            files[Path.GetFullPath(path)] = bundle;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle;
            path = Path.GetFullPath(path);
            if (!files.TryGetValue(path, out bundle))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            // Once loaded, a path stays marked for the rest of the run, so every later load of it
            // fails here; in Unity, AssetBundle.Unload frees the path to be loaded again.
            if (!loaded.Add(path))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            return bundle;
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(path);
        }

        public string[] GetAllAssetNames() { return assets.Keys.Where(k => !(assets[k] is AssetBundleManifest)).ToArray(); }
        public T LoadAsset<T>(string name) where T : Object
        {
            Object asset;
            return assets.TryGetValue(name.ToLowerInvariant(), out asset) ? asset as T : null;
        }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            // Unlike Unity, the asset is loaded and the request is done within this call, not over
            // later frames.
            return new AssetBundleRequest(() => LoadAsset<T>(name));
        }
    }

    /// <summary>Done on the frame after the request.</summary>
    public class AssetBundleCreateRequest : AsyncOperation
    {
        AssetBundle bundle;
        public AssetBundleCreateRequest(string path)
        {
            int frame = Time.frameCount;
            Action check = null;
            check = () =>
            {
                if (Time.frameCount <= frame) return;
                Engine.FrameStarted -= check;
                bundle = AssetBundle.LoadFromFile(path);
                isDone = true;
            };
            Engine.FrameStarted += check;
        }
        public AssetBundle assetBundle { get { return bundle; } }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        readonly Object loadedAsset;
        public AssetBundleRequest(Func<Object> load)
        {
            loadedAsset = load();
            isDone = true;
        }
        public Object asset { get { return loadedAsset; } }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = Engine.activeScene }; }
        /// <summary>Loads at the end of this frame.</summary>
        public static void LoadScene(string sceneName) { Engine.RequestScene(sceneName, null); }
        /// <summary>Loads at the end of a later frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            AsyncOperation operation = new AsyncOperation();
            Engine.RequestScene(sceneName, operation);
            return operation;
        }
    }
}
