using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    // Writes, to BepInEx/SeneaL UI Unlocker Debug.log, what this mod sees while it
    // runs: the settings, the SeneaL UI rule that was received, which methods this
    // mod has patched, when settings changed, how much time the timed features took,
    // and, with tracing on, how many times every method of this mod was reached.
    //
    // For a test run or a bug report: turn on "Debug Log" and restart. It makes the
    // game slower to start and the file large.
    internal static class DebugLog
    {
        private static StreamWriter _out;
        private const string PatchId = "cybedex.valheim.lanvilin.debug";
        private const int DetailedCalls = 3;
        private const float SummarySeconds = 30f;

        private static readonly Dictionary<MethodBase, int> Calls = new Dictionary<MethodBase, int>();
        private static readonly Dictionary<MethodBase, int> CallsSinceSummary = new Dictionary<MethodBase, int>();
        private static readonly Dictionary<ConfigEntryBase, string> Seen = new Dictionary<ConfigEntryBase, string>();

        private static readonly Type PolicyType = TypeLookup.Find("SeneaLUI.Net.Policy");

        // Types of this plugin that are built on SeneaL UI's HUD editor, which only
        // some SeneaL UI builds carry.
        private static readonly string[] EditorOnlyTypes = { "GrowCorners" };

        #region Switches

        // Writes the header and watches BepInEx's and Unity's logs.
        public static void Start(ConfigFile cfg, ManualLogSource log)
        {
            ConfigEntry<bool> on = cfg.Bind("Debug", "Debug Log", false, new ConfigDescription(
                "Write everything this mod does to BepInEx\\SeneaL UI Unlocker Debug.log, for a test run or a bug report."
                + " It makes the game slower to start and the file large.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
            _trace = cfg.Bind("Debug", "Trace Calls", false, new ConfigDescription(
                "With Debug Log on, also count every call of every method of this mod and log the first calls with their"
                + " arguments. It roughly halves the frame rate; for hunting a bug only.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
            if (!on.Value)
                return;
            try
            {
                _out = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "SeneaL UI Unlocker Debug.log"), false,
                    new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                log.LogWarning("Could not open the debug log (" + ex.Message + "); it stays off.");
                return;
            }

            Write("start", string.Format("SeneaL UI Unlocker {0}, {1:yyyy-MM-dd HH:mm:ss}, Unity {2}, Valheim {3}",
                Plugin.Version, DateTime.Now, Application.unityVersion, global::Version.GetVersionString()));
            // Roster order, because the order BepInEx discovered them in is whatever it was.
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values.OrderBy(info => info.Metadata.GUID))
                Write("plugin", string.Format("{0} {1} {2} ({3})", info.Metadata.GUID, info.Metadata.Name,
                    info.Metadata.Version, Path.GetFileName(info.Location)));

            // Only this plugin's own lines from BepInEx's log are repeated.
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            Application.logMessageReceived += (string message, string stack, LogType type) =>
            {
                if ((type == LogType.Exception || type == LogType.Error) && (stack ?? "").Contains(nameof(LanviLin)))
                    Write("unity " + type, message + "\n" + stack);
            };
            cfg.SettingChanged += (_, e) => Changed("setting", e.ChangedSetting);
        }

        private static ConfigEntry<bool> _trace;

        // Counts each call of every method declared by this mod and logs the first few with
        // their arguments, for hunting a bug the patches and settings cannot explain. It
        // roughly halves the frame rate, which is why it is off even on a debug run.
        public static void TraceAll()
        {
            if (!On || _trace == null || !_trace.Value)
                return;

            var harmony = new Harmony(PatchId);
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(DebugLog), nameof(Enter)));
            var finalizer = new HarmonyMethod(AccessTools.Method(typeof(DebugLog), nameof(Fail)));
            int count = 0;
            int skipped = 0;
            // Types built on SeneaL UI's HUD editor are skipped on a SeneaL UI build
            // without it.
            bool hasEditor = TypeLookup.Find("SeneaLUI.Hud.HudEditor") != null;
            foreach (Type type in Traced())
            {
                if (type == typeof(DebugLog) || type.DeclaringType == typeof(DebugLog) || type.IsInterface)
                    continue;
                if (!hasEditor && EditorOnly(type))
                {
                    skipped++;
                    Write("trace", "not traced " + type.FullName + ": it is built on SeneaL UI's HUD editor, which this SeneaL UI build lacks");
                    continue;
                }
                if (type.ContainsGenericParameters)
                    continue;
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch (Exception e) { skipped++; Write("trace", "not traced " + type.FullName + ": " + e.GetBaseException().Message); continue; }
                foreach (MethodInfo method in methods)
                {
                    try
                    {
                        if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                            continue;
                        // Methods with ref or out parameters are left out.
                        if (method.GetParameters().Any(parameter => parameter.ParameterType.IsByRef))
                        {
                            skipped++;
                            Write("trace", "not traced " + Name(method) + ": it takes a parameter by reference");
                            continue;
                        }
                        // A method that names a member or a type this build of SeneaL UI does
                        // not have is left out rather than patched.
                        if (PatchProcessor.GetOriginalInstructions(method).Exists(code =>
                                code.opcode.OperandType != OperandType.InlineNone && code.operand == null))
                        {
                            skipped++;
                            Write("trace", "not traced " + Name(method) + ": it names something this SeneaL UI build lacks");
                            continue;
                        }
                        harmony.Patch(method, prefix: prefix, finalizer: finalizer);
                        count++;
                    }
                    catch (Exception e) { skipped++; Write("trace", "not traced " + Name(method) + ": " + e.GetBaseException().Message); }
                }
            }
            Write("trace", string.Format("{0} methods traced, {1} not traced", count, skipped));
        }

        // This plugin's own types and, with WindowAdditions present, its types too.
        private static IEnumerable<Type> Traced()
        {
            Type[] own = TypeLookup.Loadable(typeof(Plugin).Assembly);
            return WindowAdditions.Available ? own.Concat(TypeLookup.Loadable(WindowAdditions.Assembly)) : own;
        }

        private static bool EditorOnly(Type type)
        {
            for (Type inside = type; inside != null; inside = inside.DeclaringType)
                if (inside.Namespace == typeof(Plugin).Namespace && Array.IndexOf(EditorOnlyTypes, inside.Name) >= 0)
                    return true;
            return false;
        }

        #endregion

        #region Writing

        public static bool On => _out != null;

        public static void Write(string area, string message)
        {
            if (_out == null)
                return;
            try { _out.WriteLine(string.Format("{0:HH:mm:ss.fff} f{1} [{2}] {3}", DateTime.Now, Time.frameCount, area, message)); }
            catch (Exception) { /* a log file must never break what it watches */ }
        }

        // Once a second while the game runs: the SeneaL UI policy and, when the summary
        // is due, the methods this plugin has patched and how long each timed feature took.
        private static float _nextSummary;
        private static float _nextCheck;
        private static string _policy;
        private static string _patches;
        private static ConfigFile _seneaLWatched;

        public static void Tick(PolicyUnlock unlock)
        {
            if (_out == null)
                return;

            ConfigFile seneaL = SeneaLConfig.File;
            if (seneaL != null && seneaL != _seneaLWatched)
            {
                _seneaLWatched = seneaL;
                Write("seneal", "SeneaL UI config has " + seneaL.Count + " settings");
                seneaL.SettingChanged += (_, e) => Changed("seneal setting", e.ChangedSetting);
            }

            if (Time.realtimeSinceStartup < _nextCheck)
                return;
            _nextCheck = Time.realtimeSinceStartup + 1f;

            string policy = Policy(unlock);
            if (policy != _policy)
            {
                _policy = policy;
                Write("policy", policy);
            }
            // Read in full while the summary is due, so a patch that went away is noticed.
            string patches = Time.realtimeSinceStartup >= _nextSummary ? Patches() : _patches;
            if (patches != _patches)
            {
                _patches = patches;
                Write("patches", patches);
            }
            if (Time.realtimeSinceStartup >= _nextSummary)
            {
                _nextSummary = Time.realtimeSinceStartup + SummarySeconds;
                Summary();
            }
        }

        // Every entry of the given config, sorted, and the unbound entries left in its file.
        public static void Settings(ConfigFile cfg)
        {
            if (_out == null)
                return;

            foreach (ConfigEntryBase entry in SeneaLConfig.Entries(cfg).OrderBy(entry => entry.Definition.Section).ThenBy(entry => entry.Definition.Key))
            {
                Seen[entry] = entry.GetSerializedValue();
                Write("setting", "[" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + Seen[entry]);
            }
            foreach (ConfigDefinition orphan in RetiredSettings.Orphans(cfg).Keys)
                Write("setting", "unbound [" + orphan.Section + "] " + orphan.Key);
        }

        // The previous value is the last one this mod saw.
        private static void Changed(string area, ConfigEntryBase entry)
        {
            if (entry == null)
                return;
            string was;
            Seen.TryGetValue(entry, out was);
            string now = entry.GetSerializedValue();
            Seen[entry] = now;
            Write(area, "[" + entry.Definition.Section + "] " + entry.Definition.Key + ": " + (was ?? "?") + " -> " + now);
        }

        private static string Policy(PolicyUnlock unlock)
        {
            Type policy = PolicyType;
            if (policy == null)
                return "no SeneaL UI policy";
            var text = new StringBuilder();
            text.Append("state " + Value(policy, "State") + ", server " + ServerDirectory.CurrentKey
                + ", unlocked " + (unlock?.IsUnlocked) + ", asked " + Value(policy, "_asked")
                + ", free " + Value(policy, "_free") + ", settled " + Value(policy, "_settled"));
            object rules = AccessTools.Field(policy, "_remote")?.GetValue(null);
            if (rules == null)
                text.Append(", no rules");
            else
            {
                text.Append(", rules: ");
                text.Append(string.Join(", ", rules.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Select(field => field.Name + " " + field.GetValue(rules))));
            }
            return text.ToString();
        }

        private static string Value(Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null)
                return field.GetValue(null)?.ToString() ?? "null";
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return property?.GetValue(null, null)?.ToString() ?? "-";
        }

        private static string Patches()
        {
            var rows = new List<string>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                List<string> owners = Harmony.GetPatchInfo(method).Owners
                    .Where(owner => owner.StartsWith("cybedex.valheim.lanvilin", StringComparison.Ordinal) && owner != PatchId)
                    .Distinct().ToList();
                if (owners.Count > 0)
                    rows.Add(Name(method) + " (" + string.Join(", ", owners) + ")");
            }
            rows.Sort(StringComparer.Ordinal);
            return rows.Count + " methods patched by this plugin: " + string.Join("; ", rows);
        }

        #endregion

        #region Calls and timing

        private static readonly Dictionary<string, (long total, long worst, int count)> Timings =
            new Dictionary<string, (long, long, int)>();

        // Adds one timed run of a feature to the next summary.
        public static void Timed(string feature, long ticks)
        {
            Timings.TryGetValue(feature, out var was);
            Timings[feature] = (was.total + ticks, Math.Max(was.worst, ticks), was.count + 1);
        }

        private static void Summary()
        {
            if (Timings.Count > 0)
            {
                double ms = 1000.0 / Stopwatch.Frequency;
                Write("timing", string.Join(", ",
                    Timings.OrderByDescending(pair => pair.Value.worst).Take(15)
                        .Select(pair => string.Format("{0} worst {1:0.00} ms, avg {2:0.000} ms",
                            pair.Key, pair.Value.worst * ms, pair.Value.total * ms / pair.Value.count))));
                Timings.Clear();
            }
            if (CallsSinceSummary.Count == 0)
                return;
            Write("calls", string.Join(", ",
                CallsSinceSummary.OrderByDescending(pair => pair.Value)
                    .Select(pair => Name(pair.Key) + " x" + pair.Value)));
            CallsSinceSummary.Clear();
        }

        private static string Name(MethodBase method)
            => method.DeclaringType?.FullName?.Replace(nameof(LanviLin) + ".", "") + "." + method.Name;

        private static void Enter(MethodBase __originalMethod, object[] __args)
        {
            Calls.TryGetValue(__originalMethod, out int seen);
            Calls[__originalMethod] = ++seen;
            CallsSinceSummary.TryGetValue(__originalMethod, out int since);
            CallsSinceSummary[__originalMethod] = since + 1;
            if (seen <= DetailedCalls)
                Write("call", Name(__originalMethod) + "(" + string.Join(", ", (__args ?? Array.Empty<object>()).Select(Describe)) + ")"
                    + (seen == DetailedCalls ? " (further calls counted only)" : ""));
        }

        private static Exception Fail(MethodBase __originalMethod, Exception __exception)
        {
            if (__exception != null)
                Write("exception", Name(__originalMethod) + ": " + __exception);
            return __exception;
        }

        private static string Describe(object value)
        {
            try
            {
                string text = value == null ? "null"
                    : value is UnityEngine.Object thing ? (thing == null ? "destroyed" : thing.GetType().Name + " '" + thing.name + "'")
                    : value is string s ? "\"" + s + "\""
                    : value.ToString();
                return text.Length > 120 ? text.Substring(0, 120) + "..." : text;
            }
            catch (Exception) { return value.GetType().Name; }
        }

        #endregion

        #region BepInEx and Unity logs

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e.Source.SourceName == "SeneaL UI Unlocker")
                    Write("log " + e.Level, "" + e.Data);
            }

            public void Dispose() { }
        }

        #endregion
    }
}
