// Stand-in for MelonLoader (not served by any registry): the mod base classes with their lifecycle, the
// per-mod logger and Harmony instance, the registry of loaded melons, the mod attributes and the
// UserData folder. The host example (stubs/Game) plays the loader's part.
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            /// <summary>
            /// Prints only "[name] text" to the console; MelonLoader's logger also stamps the time
            /// and writes the line to its log file.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        }
    }

    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;
        private Harmony _harmony;
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);
        public Harmony HarmonyInstance => _harmony ??= new Harmony(Info?.Name ?? GetType().FullName);
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new();
        public void Register() { if (!RegisteredMelons.Contains((T)this)) RegisteredMelons.Add((T)this); }
        public void Unregister() => RegisteredMelons.Remove((T)this);
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnUpdate() { }
    }

    public static class HarmonyExtensions
    {
        /// <summary>MelonLoader's Harmony can remove every patch its own instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
