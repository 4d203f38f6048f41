// Stand-in for the Unity engine: Application, Screen, Time, Debug, PlayerPrefs and the platform enums.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android,
        IPhonePlayer,
        WebGLPlayer
    }

    public enum SystemLanguage
    {
        English,
        German
    }

    public static class Application
    {
        static string dataPath = Path.Combine(Path.GetTempPath(), "unity-standin-data");

        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isEditor => false;
        public static SystemLanguage systemLanguage { get; internal set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        internal static bool quitRequested;

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            internal set
            {
                dataPath = Path.GetFullPath(value);
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(persistentDataPath, "temp");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // Stands in for the browser or the file viewer.
        public static void OpenURL(string url)
        {
            Player.Print("OPEN URL: " + url);
        }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static int sleepTimeout { get; set; } = -2;
    }

    public static class Time
    {
        /// <summary>
        /// Every frame counts as a fixed 1/30 s, and deltaTime has no time scale, whereas Unity
        /// measures the real frame time.
        /// </summary>
        internal const float FrameTime = 1f / 30f;
        internal static double timeAsDouble;
        internal static int frameCount;

        public static float deltaTime => FrameTime;
        public static float unscaledDeltaTime => FrameTime;
        public static float time => (float)timeAsDouble;
    }

    // Writes to standard error, so that the output of the typed commands on standard output stays clean.
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        internal static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    // Kept in the file PlayerPrefs.txt in persistentDataPath; written at each change.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static readonly object sync = new object();

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                    {
                        foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0)
                            {
                                values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                            }
                        }
                    }
                }
                return values;
            }
        }

        internal static void Unload()
        {
            lock (sync)
            {
                values = null;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (sync)
            {
                return Values.TryGetValue(key, out string v) ? v : defaultValue;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (sync)
            {
                return Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (sync)
            {
                Values[key] = value ?? "";
                Save();
            }
        }

        public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

        public static void Save()
        {
            lock (sync)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in Values)
                {
                    sb.Append(Uri.EscapeDataString(kv.Key)).Append('\t').Append(Uri.EscapeDataString(kv.Value)).Append('\n');
                }
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
        }
    }
}
