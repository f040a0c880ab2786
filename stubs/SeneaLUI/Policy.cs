// Stand-in for SeneaL UI's server policy (SeneaLUI.Net.Policy, PolicyNotice, Core.Loc, Hud.NoticeModal): it asks, waits, reads the server's rules and settles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace SeneaLUI.Net
{
    public static partial class Policy
    {
        public const string Rpc = "SeneaLUI_Policy";

        /// <summary>How long SeneaL UI waits for the server's answer.</summary>
        public const float Wait = 5f;

        public enum RadarMode
        {
            Off = 0,
            MinimapOnly = 1,
            On = 2
        }

        public enum PolicyState
        {
            Own,
            Asking,
            Server,
            Vanilla
        }

        /// <summary>What a server allows; a new one holds the vanilla limits.</summary>
        public sealed class Limits
        {
            public string Version = "";
            public int Slots = 32;
            public bool FromChests;
            public float ChestRange = 1f;
            public bool BuildFromChests;
            public float BuildRange = 1f;
            public bool QuickStack;
            public float StackRange = 1f;
            public bool ShowAll;
            public bool AreaPickup;
            public float AreaRange = 1f;
            public int QuickSlots = 3;
            public int ActionSlots;
            public bool KeySlots;
            public bool Wallet;
            public bool CoinWeight;
            public RadarMode Radar;
            public float RadarRange = 10f;
            public bool RadarMonsters;
            public bool OreDetect;
            public float OreRange = 10f;
            public bool SmelterAuto;
            public bool LiveMarks;
            public bool Coordinates;
            public bool HealthNumbers;
            public bool ChestPreview;
            public bool HoverTimers;
            public bool Compass;
            public bool Clock;
            public bool Recycle;
            public float RecycleRate;
            public bool RecycleOwnStation = true;
            public bool RecycleUnknown;
        }

        // The wire's keys for the Limits fields.
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            ["slots"] = "Slots", ["fromchests"] = "FromChests", ["chestrange"] = "ChestRange",
            ["buildfromchests"] = "BuildFromChests", ["buildrange"] = "BuildRange", ["quickstack"] = "QuickStack",
            ["stackrange"] = "StackRange", ["showall"] = "ShowAll", ["areapickup"] = "AreaPickup",
            ["arearange"] = "AreaRange", ["quickslots"] = "QuickSlots", ["actionslots"] = "ActionSlots",
            ["keyslots"] = "KeySlots", ["wallet"] = "Wallet", ["coinweight"] = "CoinWeight", ["radar"] = "Radar",
            ["radarrange"] = "RadarRange", ["radarmonsters"] = "RadarMonsters", ["oredetect"] = "OreDetect",
            ["orerange"] = "OreRange", ["smelterauto"] = "SmelterAuto", ["livemarks"] = "LiveMarks",
            ["coordinates"] = "Coordinates", ["healthnumbers"] = "HealthNumbers", ["chestpreview"] = "ChestPreview",
            ["hovertimers"] = "HoverTimers", ["compass"] = "Compass", ["clock"] = "Clock", ["recycle"] = "Recycle",
            ["recyclerate"] = "RecycleRate", ["recycleown"] = "RecycleOwnStation", ["recycleunknown"] = "RecycleUnknown",
        };

        public static bool _asked;
        public static float _askedAt;
        public static object _remote;
        public static bool _free;
        public static bool _settled;
        private static string _serverVersion = "";

        public static string ServerVersion => _serverVersion;

        public static PolicyState State =>
            !_asked ? PolicyState.Own : !_settled ? PolicyState.Asking : _remote != null || _free ? PolicyState.Server : PolicyState.Vanilla;

        /// <summary>The limits SeneaL UI works under since it last applied; null means no limits at all.</summary>
        public static Limits Current { get; private set; } = new Limits();

        /// <summary>The server's rules as its last package stated them, key by key.</summary>
        public static Dictionary<string, string> Stated { get; private set; } = new Dictionary<string, string>();

        public static void Ask(ZRpc rpc)
        {
            _asked = true;
            _askedAt = Time.realtimeSinceStartup;
            _remote = null;
            _free = false;
            _settled = false;
            _serverVersion = "";
            Stated = new Dictionary<string, string>();
            PolicyNotice._shown = false;
            rpc.Register<ZPackage>(Rpc, Receive);
            rpc.Invoke(Rpc, new ZPackage());
        }

        public static void Tick()
        {
            // Out of the world, SeneaL UI goes back to its own rules.
            if (ZNet.instance == null)
            {
                _asked = _settled = _free = false;
                _remote = null;
                return;
            }
            // No answer in time: SeneaL UI settles with its vanilla limits.
            if (_asked && !_settled && Time.realtimeSinceStartup - _askedAt > Wait)
            {
                _settled = true;
                Applied();
            }
        }

        public static void Applied()
        {
            Current = _free ? null : _remote as Limits ?? new Limits();
        }

        private static void Receive(ZRpc rpc, ZPackage package)
        {
            int version = package.ReadInt();
            if (version < 1) return;
            _serverVersion = package.ReadString();
            var rules = new Limits { Version = _serverVersion };
            var stated = new Dictionary<string, string>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                string key = package.ReadString();
                string value = package.ReadString();
                stated[key] = value;
                if (Keys.TryGetValue(key, out string name)) Set(rules, name, value);
            }
            Stated = stated;
            _remote = rules;
            _free = false;
            _settled = true;
            Applied();
        }

        private static void Set(Limits rules, string name, string value)
        {
            FieldInfo field = typeof(Limits).GetField(name);
            Type type = field.FieldType;
            object parsed = type == typeof(bool) ? value == "1"
                : type == typeof(int) ? int.Parse(value, CultureInfo.InvariantCulture)
                : type == typeof(float) ? float.Parse(value, CultureInfo.InvariantCulture)
                : Enum.ToObject(type, int.Parse(value, CultureInfo.InvariantCulture));
            field.SetValue(rules, parsed);
        }
    }

    /// <summary>SeneaL UI's notice that the server does not run it, shown once per connection.</summary>
    public static class PolicyNotice
    {
        public static bool _shown;

        public static void Tick()
        {
            if (_shown || !Policy._settled || Policy.State != Policy.PolicyState.Vanilla || Player.m_localPlayer == null)
            {
                return;
            }
            _shown = true;
            Hud.NoticeModal.Show(Core.Loc.SrvNoModTitle, Core.Loc.SrvFair + "\n\n" + Core.Loc.SrvNoModBody);
        }
    }
}

namespace SeneaLUI.Core
{
    public static partial class Loc
    {
        public static string SrvNoModTitle => "This server does not run SeneaL UI";

        public static string SrvFair => "To keep play fair, SeneaL UI keeps to vanilla limits here.";

        public static string SrvNoModBody => "Inventory size, chest ranges, radar and the like stay at their vanilla values.";
    }
}

namespace SeneaLUI.Hud
{
    /// <summary>SeneaL UI's modal notice; the stand-in keeps what it shows.</summary>
    public static class NoticeModal
    {
        public static readonly List<(string Title, string Body)> Shown = new List<(string, string)>();

        public static void Show(string title, string body) => Shown.Add((title, body));
    }
}
