// Stand-in for the Unity engine (Application, Debug, LogType) as a Linux player on this machine.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Hindi, Unknown
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        static Assembly s_Program;

        // The program's assembly: the entry assembly when it is built on the engine, else (under a test host) the
        // engine-built executable that another engine-built executable references.
        static Assembly Program
        {
            get
            {
                if (s_Program != null) return s_Program;
                string stubs = typeof(Object).Assembly.GetName().Name;
                bool OnEngine(Assembly a) => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == stubs);
                var entry = Assembly.GetEntryAssembly();
                if (entry != null && OnEngine(entry)) return s_Program = entry;
                var exes = AppDomain.CurrentDomain.GetAssemblies().Where(a => OnEngine(a) && a.EntryPoint != null).ToList();
                foreach (var r in exes.ToList().SelectMany(a => a.GetReferencedAssemblies()))
                {
                    if (r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || exes.Any(a => a.GetName().Name == r.Name)) continue;
                    try
                    {
                        var a = Assembly.Load(r);
                        if (OnEngine(a) && a.EntryPoint != null) exes.Add(a);
                    }
                    catch (Exception) { }
                }
                var found = exes.FirstOrDefault(a => exes.Any(b => b != a && b.GetReferencedAssemblies().Any(r => r.Name == a.GetName().Name)))
                            ?? exes.FirstOrDefault();
                return s_Program = found ?? entry ?? typeof(Application).Assembly;
            }
        }

        public static string productName => Program.GetCustomAttribute<AssemblyProductAttribute>()?.Product is string p && p.Length > 0 ? p : Program.GetName().Name;
        public static string companyName => Program.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company is string c && c.Length > 0 ? c : "DefaultCompany";
        public static string version
        {
            get
            {
                var v = Program.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (string.IsNullOrEmpty(v)) return "1.0";
                int plus = v.IndexOf('+');
                return plus >= 0 ? v.Substring(0, plus) : v;
            }
        }
        public static string unityVersion => "6000.0.0f1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed at true, whereas Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        /// <summary>
        /// Starts at 60 here, whereas Unity's default is -1, which lets the platform pick the frame
        /// rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = 60;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string path = Path.Combine(config, "unity3d", companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), companyName, productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static SystemLanguage systemLanguage
        {
            get
            {
                var c = CultureInfo.CurrentUICulture;
                if (c.TwoLetterISOLanguageName == "zh")
                    return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                var neutral = c.IsNeutralCulture || c.Parent == CultureInfo.InvariantCulture ? c : c.Parent;
                return Enum.TryParse(neutral.EnglishName.Split(' ')[0], out SystemLanguage lang) ? lang : SystemLanguage.English;
            }
        }

        /// <summary>
        /// Only writes the URL to the log, unlike Unity, whose Application.OpenURL hands it to the
        /// system's default handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        // The webcam and microphone need no permission on a Linux player.
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => Player.RequestQuit(exitCode);
        [Obsolete("CancelQuit is deprecated. Use the wantsToQuit event instead.")]
        public static void CancelQuit() => Player.CancelQuit();

        internal static bool RaiseWantsToQuit()
        {
            var handlers = wantsToQuit;
            if (handlers == null) return true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                try { if (!h()) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); } catch (Exception) { }
            var handlers = logMessageReceived;
            if (handlers == null) return;
            if (Player.MainThread) { try { handlers(condition, stackTrace, type); } catch (Exception) { } }
            else Player.Post(() => { try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch (Exception) { } });
        }
    }

    public static partial class Debug
    {
        static readonly object s_Lock = new object();

        static void Write(LogType type, string message, string stackTrace)
        {
            lock (s_Lock) Console.Out.WriteLine("[" + type + "] " + message);
            Application.RaiseLog(message, stackTrace, type);
        }

        /// <summary>
        /// Log and Warning messages get an empty stack trace here, whereas Unity by default hands a
        /// script stack trace for every log type to the log events.
        /// </summary>
        static string Trace(LogType type) =>
            type == LogType.Log || type == LogType.Warning ? "" : Environment.StackTrace;

        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message), "");
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message), "");
        public static void LogError(object message) => Write(LogType.Error, Text(message), Trace(LogType.Error));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message), Trace(LogType.Error));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), "");
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), "");
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
            lock (s_Lock) Console.Out.WriteLine(exception.StackTrace);
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", Trace(LogType.Assert)); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message), Trace(LogType.Assert)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, Trace(LogType.Assert)); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, Text(message), Trace(LogType.Assert)); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
    }
}
