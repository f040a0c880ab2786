using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Drives SeneaL UI's static policy fields by reflection. If the server has not answered within
    /// WaitSeconds of the ask, this either grants the player's own rules or lets SeneaL UI settle
    /// as if there were no answer. Every handle is checked once in Resolve, so later code uses them
    /// without null checks.
    /// </summary>
    internal sealed class PolicyUnlock
    {
        private const string PolicyType = "SeneaLUI.Net.Policy";
        private const string PolicyNoticeType = "SeneaLUI.Net.PolicyNotice";
        private const string LocType = "SeneaLUI.Core.Loc";
        private const string NoticeModalType = "SeneaLUI.Hud.NoticeModal";
        private const string SeneaLPluginType = "SeneaLUI.Plugin";

        /// <summary>
        /// The first int of a policy RPC package is compared with this hash. Packages with any
        /// other first int pass through WithUnstated untouched.
        /// </summary>
        private static readonly int PolicyHash = "SeneaLUI_Policy".GetStableHashCode();
        /// <summary>
        /// Static, so each missing rule field is logged only once per process, not once per grant.
        /// </summary>
        private static readonly HashSet<string> Unknown = new HashSet<string>(StringComparer.Ordinal);

        private readonly ManualLogSource _log;
        private readonly Settings _settings;
        private readonly ServerDirectory _servers;
        private readonly FieldInfo _asked;
        private readonly FieldInfo _askedAt;
        private readonly FieldInfo _remote;
        private readonly FieldInfo _free;
        private readonly FieldInfo _settled;
        private readonly MethodInfo _applied;
        private readonly PropertyInfo _serverVersion;
        private readonly PropertyInfo _state;
        private readonly Type _limits;
        private readonly Type _radarMode;
        private readonly FieldInfo _noticeShown;
        private readonly NoModPopup _popup;
        private float _askedAtReal;
        private bool _waiting;
        private bool _unlocked;
        private bool _popupHeld;
        private object _ownRules;
        private bool _popupOwed;
        private bool _noticeOwed;

        public event Action<string> Granted;

        /// <summary>
        /// True only while our grant stands: the policy is still asking and no real server answer
        /// has arrived since.
        /// </summary>
        public bool IsUnlocked => _unlocked && Asking && !ServerAnswered();

        public bool OwnWorld
        {
            get
            {
                // Only on the host, and only when not asking a remote server. State is compared by
                // its text, so the enum type is not needed here.
                if (!Asking && ZNet.instance != null && ZNet.instance.IsServer() && _state != null)
                {
                    return _state.GetValue(null, null)?.ToString() == "Own";
                }
                return false;
            }
        }

        private PolicyUnlock(ManualLogSource log, Settings settings, ServerDirectory servers, Type policy, Type notice, NoModPopup popup)
        {
            _log = log;
            _settings = settings;
            _servers = servers;
            _asked = AccessTools.Field(policy, "_asked");
            _askedAt = AccessTools.Field(policy, "_askedAt");
            _remote = AccessTools.Field(policy, "_remote");
            _free = AccessTools.Field(policy, "_free");
            _settled = AccessTools.Field(policy, "_settled");
            _applied = AccessTools.Method(policy, "Applied", Type.EmptyTypes);
            _serverVersion = AccessTools.Property(policy, "ServerVersion");
            _state = AccessTools.Property(policy, "State");
            _limits = AccessTools.Inner(policy, "Limits");
            _radarMode = AccessTools.Inner(policy, "RadarMode");
            _noticeShown = notice == null ? null : AccessTools.Field(notice, "_shown");
            _popup = popup;
        }

        /// <summary>
        /// _state is left out because OwnWorld checks it itself. Any other missing member makes
        /// Resolve return null, so no partial set of fields is ever written.
        /// </summary>
        private bool Complete =>
            _asked != null && _askedAt != null && _remote != null && _free != null && _settled != null
            && _applied != null && _serverVersion != null && _limits != null && _radarMode != null
            && _noticeShown != null;

        public static PolicyUnlock Resolve(ManualLogSource log, Settings settings, ServerDirectory servers)
        {
            Type policy = TypeLookup.Find(PolicyType);
            PolicyUnlock unlock = policy == null
                ? null
                : new PolicyUnlock(log, settings, servers, policy, TypeLookup.Find(PolicyNoticeType), NoModPopup.Resolve());
            if (unlock == null || !unlock.Complete)
            {
                log.LogWarning("This SeneaL UI build does not have the server policy this mod drives, so nothing is unlocked.");
                return null;
            }
            if (unlock._popup == null)
            {
                log.LogWarning("This SeneaL UI build does not have the no-SeneaL-UI popup, so Hide No SeneaL UI Popup = false shows nothing.");
            }

            // These handlers capture the instance and are never removed, so Resolve is expected to
            // run once.
            settings.Unlock.SettingChanged += (_, _) => unlock.Reconsider();
            ServerRules.Changed += () =>
            {
                unlock.Reconsider();
                // A change in server rules can both revoke or grant the unlock and change which
                // values a standing grant carries.
                unlock.Rules();
            };
            settings.Filter.SettingChanged += (_, _) => unlock.Reconsider();
            settings.ListedServers.SettingChanged += (_, _) => unlock.Reconsider();

            ConfigEntryBase[] rules = settings.RuleEntries;
            // Only entries listed in RuleEntries rebuild the granted rules. Other settings in the
            // file are ignored here.
            settings.File.SettingChanged += (_, e) =>
            {
                if (Array.IndexOf(rules, e.ChangedSetting) >= 0)
                {
                    unlock.Rules();
                }
            };
            return unlock;
        }

        /// <summary>
        /// Called on each new ask. It clears all state from the previous connection before deciding
        /// whether to wait.
        /// </summary>
        public void Asked()
        {
            _unlocked = false;
            _ownRules = null;
            _popupOwed = false;
            _noticeOwed = false;
            _popupHeld = false;
            if (!Unanswered())
            {
                _waiting = false;
                return;
            }
            _askedAtReal = Time.realtimeSinceStartup;
            _waiting = true;
            // Keeps SeneaL UI's stored ask time out of reach while we wait. GiveBack writes the
            // real time back.
            _askedAt.SetValue(null, float.PositiveInfinity);
            // The popup option is read per server. The notice is marked as shown now and released
            // by Tick once the server answers.
            if (ServerDirectory.Option("popup", _settings.HidePopup.Value))
            {
                _noticeShown.SetValue(null, true);
                _popupHeld = true;
            }
        }

        public void Tick()
        {
            if (_popupHeld && ServerAnswered())
            {
                _popupHeld = false;
                _noticeShown.SetValue(null, false);
            }
            if (_waiting)
            {
                Settle();
            }
            // Owed messages stay owed until a local player exists. ShowPopup and ShowNotice clear
            // the debt themselves.
            if (_popupOwed)
            {
                ShowPopup();
            }
            if (_noticeOwed)
            {
                ShowNotice();
            }
        }

        private bool Asking => (bool)_asked.GetValue(null);

        private bool Unanswered()
        {
            return Asking && _remote.GetValue(null) == null && !(bool)_free.GetValue(null);
        }

        private bool ServerAnswered()
        {
            object remote = _remote.GetValue(null);
            // Our own writes do not count as an answer: a remote object other than _ownRules, or
            // free while we have not unlocked, can only come from the server.
            return (remote != null && remote != _ownRules) || ((bool)_free.GetValue(null) && !_unlocked);
        }

        private bool Wanted =>
            _settings.Unlock.Value && ServerRules.Allows("Unlock") && _servers.Allows(ServerDirectory.CurrentKey);

        private static bool On(ConfigEntry<bool> setting, string key)
        {
            return ServerRules.On(setting, key);
        }

        /// <summary>
        /// The setting is a percent, so 50 becomes 0.5. It is 0 when recycling is off.
        /// </summary>
        private float RecycleRate()
        {
            if (!On(_settings.Recycle, "Recycle"))
            {
                return 0f;
            }
            return _settings.MaxRecycleRate.Value / 100f;
        }

        private int RadarMode()
        {
            // Radar mode 0 is sent whenever the server rules deny radar, whatever the player
            // picked.
            if (!ServerRules.Allows("Radar"))
            {
                return 0;
            }
            return (int)_settings.Radar.Value;
        }

        /// <summary>
        /// Ends the wait on a server answer, or once more than WaitSeconds of unscaled real time
        /// have passed since Asked.
        /// </summary>
        private void Settle()
        {
            if (!Unanswered())
            {
                _waiting = false;
                return;
            }
            if (Time.realtimeSinceStartup - _askedAtReal <= _settings.WaitSeconds.Value)
            {
                return;
            }
            // Cleared before acting so that Reconsider, which returns while waiting, handles later
            // changes.
            _waiting = false;
            if (!Wanted)
            {
                GiveBack();
                return;
            }
            Grant();
            Granted?.Invoke(ServerDirectory.CurrentKey);
            _log.LogInfo("The server does not run SeneaL UI, so SeneaL UI's features are unlocked.");
            _noticeOwed = _settings.UnlockNotice.Value;
            // The popup is owed only when it is not hidden for this server and its members were
            // found.
            _popupOwed = !ServerDirectory.Option("popup", _settings.HidePopup.Value) && _popup != null;
        }

        /// <summary>
        /// Restores the real ask time and lets SeneaL UI apply, with no remote rules and free off.
        /// That is its own outcome for a server without the mod.
        /// </summary>
        private void GiveBack()
        {
            _askedAt.SetValue(null, _askedAtReal);
            _settled.SetValue(null, true);
            _applied.Invoke(null, null);
        }

        private void Reconsider()
        {
            // Nothing to reconsider before the wait ends, or once the server has answered for
            // itself.
            if (!Asking || _waiting || ServerAnswered())
            {
                return;
            }
            if (_unlocked && !Wanted)
            {
                _unlocked = false;
                _ownRules = null;
                // Our rules and free flag are cleared first, so GiveBack applies with nothing from
                // us left behind; the notice is held again only as the popup option asks.
                _remote.SetValue(null, null);
                _free.SetValue(null, false);
                _popupHeld = ServerDirectory.Option("popup", _settings.HidePopup.Value);
                _noticeShown.SetValue(null, _popupHeld);
                GiveBack();
                return;
            }
            // _settled means the wait already ended through GiveBack. Only then may a later change
            // of mind grant.
            if (!_unlocked && Wanted && (bool)_settled.GetValue(null))
            {
                Grant();
                Granted?.Invoke(ServerDirectory.CurrentKey);
            }
        }

        private void Grant()
        {
            _unlocked = true;
            // With everything unlocked and nothing denied, free mode needs no rules object.
            // Otherwise a Limits object is built and remembered, so ServerAnswered can tell it
            // from a real one.
            if (_settings.AllUnlocked && ServerRules.DeniedFeatures().Count == 0)
            {
                _ownRules = null;
                _remote.SetValue(null, null);
                _free.SetValue(null, true);
            }
            else
            {
                _ownRules = BuildRules();
                _free.SetValue(null, false);
                _remote.SetValue(null, _ownRules);
                // Hides the notice while our rules stand. Tick releases it if a real answer
                // replaces them.
                _noticeShown.SetValue(null, true);
                _popupHeld = true;
            }
            // All fields are set before Applied is invoked, so it sees one consistent state.
            _settled.SetValue(null, true);
            _applied.Invoke(null, null);
        }

        private void Rules()
        {
            // Rebuilds the rules only while our grant is still the one in force.
            if (_unlocked && Asking && !ServerAnswered())
            {
                Grant();
            }
        }

        /// <summary>
        /// Adds the player's values for rules a server running SeneaL UI leaves out. Every stated
        /// value is kept. The layout is: hash, a debug name only when ZRpc.m_DEBUG is set, then an
        /// inner package holding version, server version, count and key/value pairs. The original
        /// package is always rewound to where it started. A rebuilt one is returned at position 0.
        /// </summary>
        public ZPackage WithUnstated(ZPackage package)
        {
            int start = package.GetPos();
            try
            {
                // Fewer than 4 bytes left cannot hold the hash, so such packages are not policy
                // packages.
                if (!_settings.FillUnstatedRules.Value || !Wanted || package.Size() - start < 4 || package.ReadInt() != PolicyHash)
                {
                    return package;
                }
                // The debug name has to be read to reach the inner package, and written back so
                // the layout stays the same.
                string debugName = ZRpc.m_DEBUG ? package.ReadString() : null;
                ZPackage inner = package.ReadPackage();
                if (inner.Size() == 0)
                {
                    return package;
                }
                int wireVersion = inner.ReadInt();
                if (wireVersion < 1)
                {
                    return package;
                }
                string serverVersion = inner.ReadString();

                var pairs = new List<(string Key, string Value)>();
                for (int count = inner.ReadInt(); count > 0; count--)
                {
                    pairs.Add((inner.ReadString(), inner.ReadString()));
                }
                // The server's locked=1 forbids filling in any rule.
                if (pairs.Exists(pair => pair.Key == "locked" && pair.Value == "1"))
                {
                    return package;
                }

                // Server pairs keep their order and values. Our values are only appended for keys
                // the server leaves out.
                var stated = new HashSet<string>(pairs.ConvertAll(pair => pair.Key), StringComparer.Ordinal);
                Dictionary<string, string> own = OwnValues();
                var added = new List<string>();
                foreach (KeyValuePair<string, string> entry in own)
                {
                    if (!stated.Contains(entry.Key))
                    {
                        pairs.Add((entry.Key, entry.Value));
                        added.Add(entry.Key);
                    }
                }
                if (added.Count == 0)
                {
                    return package;
                }

                var rules = new ZPackage();
                rules.Write(wireVersion);
                rules.Write(serverVersion);
                rules.Write(pairs.Count);
                foreach (var (key, value) in pairs)
                {
                    rules.Write(key);
                    rules.Write(value);
                }

                var result = new ZPackage();
                result.Write(PolicyHash);
                if (debugName != null)
                {
                    result.Write(debugName);
                }
                result.Write(rules);
                result.SetPos(0);
                _log.LogInfo("The SeneaL UI server does not state " + string.Join(", ", added) + "; your own settings apply to them, and every rule it states is kept.");
                return result;
            }
            catch (Exception ex)
            {
                // Truncated or malformed data ends here. The original package goes on, rewound by
                // finally.
                _log.LogWarning("Could not read which rules the SeneaL UI server states (" + ex.GetBaseException().Message + "); its rules apply as SeneaL UI reads them.");
                return package;
            }
            finally
            {
                package.SetPos(start);
            }
        }

        /// <summary>
        /// Must match BuildRules value for value. When a feature is off, it sends fallbacks
        /// instead: 32 slots, range 1, 3 quick slots, 0 action slots, ore range 10. Invariant
        /// culture keeps 1.5 as "1.5" in any locale.
        /// </summary>
        private Dictionary<string, string> OwnValues()
        {
            string Flag(bool on) => on ? "1" : "0";
            string Num(float value) => value.ToString(CultureInfo.InvariantCulture);

            Settings s = _settings;
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["slots"] = (On(s.InventorySize, "InventorySize") ? s.MaxSlots.Value : 32).ToString(CultureInfo.InvariantCulture),
                ["fromchests"] = Flag(On(s.CraftFromChests, "CraftFromChests")),
                ["chestrange"] = Num(On(s.CraftFromChests, "CraftFromChests") ? s.CraftRange.Value : 1f),
                ["buildfromchests"] = Flag(On(s.BuildFromChests, "BuildFromChests")),
                ["buildrange"] = Num(On(s.BuildFromChests, "BuildFromChests") ? s.BuildRange.Value : 1f),
                ["quickstack"] = Flag(On(s.QuickStack, "QuickStack")),
                ["stackrange"] = Num(On(s.QuickStack, "QuickStack") ? s.StackRange.Value : 1f),
                ["showall"] = Flag(On(s.ShowAllRecipes, "ShowAllRecipes")),
                ["areapickup"] = Flag(On(s.AreaPickup, "AreaPickup")),
                ["arearange"] = Num(On(s.AreaPickup, "AreaPickup") ? s.AreaRadius.Value : 1f),
                ["quickslots"] = (On(s.QuickSlots, "QuickSlots") ? s.MaxQuickSlots.Value : 3).ToString(CultureInfo.InvariantCulture),
                ["actionslots"] = (On(s.ActionSlots, "ActionSlots") ? s.MaxActionSlots.Value : 0).ToString(CultureInfo.InvariantCulture),
                ["keyslots"] = Flag(On(s.KeySlots, "KeySlots")),
                ["wallet"] = Flag(On(s.Wallet, "Wallet")),
                ["coinweight"] = Flag(On(s.CoinWeight, "CoinWeight")),
                ["radar"] = RadarMode().ToString(CultureInfo.InvariantCulture),
                ["radarrange"] = Num(s.RadarRange.Value),
                ["radarmonsters"] = Flag(On(s.RadarMonsters, "RadarMonsters")),
                ["oredetect"] = Flag(On(s.OreDetection, "OreDetection")),
                ["orerange"] = Num(On(s.OreDetection, "OreDetection") ? s.OreRadius.Value : 10f),
                ["smelterauto"] = Flag(On(s.SmelterAutoFill, "SmelterAutoFill")),
                ["livemarks"] = Flag(On(s.LiveMarks, "LiveMarks")),
                ["coordinates"] = Flag(On(s.Coordinates, "Coordinates")),
                ["healthnumbers"] = Flag(On(s.HealthNumbers, "HealthNumbers")),
                ["chestpreview"] = Flag(On(s.ChestPreview, "ChestPreview")),
                ["hovertimers"] = Flag(On(s.HoverTimers, "HoverTimers")),
                ["compass"] = Flag(On(s.Compass, "Compass")),
                ["clock"] = Flag(On(s.Clock, "Clock")),
                ["recycle"] = Flag(On(s.Recycle, "Recycle")),
                ["recyclerate"] = Num(RecycleRate()),
                ["recycleown"] = Flag(!On(s.RecycleAnyStation, "RecycleAnyStation")),
                ["recycleunknown"] = Flag(On(s.RecycleUnknown, "RecycleUnknown")),
            };
        }

        /// <summary>
        /// The same rules as OwnValues, but as SeneaL UI's Limits object. Version is copied from
        /// the policy's ServerVersion.
        /// </summary>
        private object BuildRules()
        {
            Settings s = _settings;
            object rules = Activator.CreateInstance(_limits);
            Set(rules, "Version", (string)_serverVersion.GetValue(null, null));
            Set(rules, "Slots", On(s.InventorySize, "InventorySize") ? s.MaxSlots.Value : 32);
            Set(rules, "FromChests", On(s.CraftFromChests, "CraftFromChests"));
            Set(rules, "ChestRange", On(s.CraftFromChests, "CraftFromChests") ? s.CraftRange.Value : 1f);
            Set(rules, "BuildFromChests", On(s.BuildFromChests, "BuildFromChests"));
            Set(rules, "BuildRange", On(s.BuildFromChests, "BuildFromChests") ? s.BuildRange.Value : 1f);
            Set(rules, "QuickStack", On(s.QuickStack, "QuickStack"));
            Set(rules, "StackRange", On(s.QuickStack, "QuickStack") ? s.StackRange.Value : 1f);
            Set(rules, "ShowAll", On(s.ShowAllRecipes, "ShowAllRecipes"));
            Set(rules, "AreaPickup", On(s.AreaPickup, "AreaPickup"));
            Set(rules, "AreaRange", On(s.AreaPickup, "AreaPickup") ? s.AreaRadius.Value : 1f);
            Set(rules, "QuickSlots", On(s.QuickSlots, "QuickSlots") ? s.MaxQuickSlots.Value : 3);
            Set(rules, "ActionSlots", On(s.ActionSlots, "ActionSlots") ? s.MaxActionSlots.Value : 0);
            Set(rules, "KeySlots", On(s.KeySlots, "KeySlots"));
            Set(rules, "Wallet", On(s.Wallet, "Wallet"));
            Set(rules, "CoinWeight", On(s.CoinWeight, "CoinWeight"));
            // The field's type is the nested enum, so the int is converted with Enum.ToObject.
            Set(rules, "Radar", Enum.ToObject(_radarMode, RadarMode()));
            Set(rules, "RadarRange", s.RadarRange.Value);
            Set(rules, "RadarMonsters", On(s.RadarMonsters, "RadarMonsters"));
            Set(rules, "OreDetect", On(s.OreDetection, "OreDetection"));
            Set(rules, "OreRange", On(s.OreDetection, "OreDetection") ? s.OreRadius.Value : 10f);
            Set(rules, "SmelterAuto", On(s.SmelterAutoFill, "SmelterAutoFill"));
            Set(rules, "LiveMarks", On(s.LiveMarks, "LiveMarks"));
            Set(rules, "Coordinates", On(s.Coordinates, "Coordinates"));
            Set(rules, "HealthNumbers", On(s.HealthNumbers, "HealthNumbers"));
            Set(rules, "ChestPreview", On(s.ChestPreview, "ChestPreview"));
            Set(rules, "HoverTimers", On(s.HoverTimers, "HoverTimers"));
            Set(rules, "Compass", On(s.Compass, "Compass"));
            Set(rules, "Clock", On(s.Clock, "Clock"));
            Set(rules, "Recycle", On(s.Recycle, "Recycle"));
            Set(rules, "RecycleRate", RecycleRate());
            Set(rules, "RecycleOwnStation", !On(s.RecycleAnyStation, "RecycleAnyStation"));
            Set(rules, "RecycleUnknown", On(s.RecycleUnknown, "RecycleUnknown"));
            return rules;
        }

        /// <summary>
        /// Fields this build lacks are skipped, so SeneaL UI keeps its own default for them.
        /// </summary>
        private void Set(object rules, string field, object value)
        {
            FieldInfo info = AccessTools.Field(_limits, field);
            if (info == null)
            {
                if (Unknown.Add(field))
                {
                    _log.LogInfo("This SeneaL UI build has no server rule named " + field + "; it keeps SeneaL UI's own default.");
                }
                return;
            }
            info.SetValue(rules, value);
        }

        private void ShowNotice()
        {
            // Dropped rather than kept once no longer asking, so it never shows on a later
            // connection.
            if (!Asking)
            {
                _noticeOwed = false;
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            _noticeOwed = false;
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("PolicyUnlock.SenealUiFeaturesUnlockedOn", "SeneaL UI features unlocked on this server"), 0, null, false);
        }

        private void ShowPopup()
        {
            if (!Asking)
            {
                _popupOwed = false;
                return;
            }
            if (!_popup.CanShow())
            {
                return;
            }
            // Cleared before Show, so a popup that throws is not retried every tick.
            _popupOwed = false;
            try
            {
                _popup.Show();
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not show SeneaL UI's no-SeneaL-UI popup (" + ex.GetBaseException().Message + ").");
            }
        }

        [HarmonyPatch(typeof(ZRpc), "HandlePackage")]
        internal static class AnswerPatch
        {
            /// <summary>
            /// Runs first, so later prefixes on HandlePackage see the rewritten package. Hosts are
            /// skipped.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ref ZPackage package)
            {
                if (Plugin.Unlock != null && ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    package = Plugin.Unlock.WithUnstated(package);
                }
            }
        }

        /// <summary>
        /// Built only when every member is found. Otherwise Resolve returns null and no popup is
        /// shown.
        /// </summary>
        private sealed class NoModPopup
        {
            private readonly PropertyInfo _title;
            private readonly PropertyInfo _fair;
            private readonly PropertyInfo _body;
            private readonly MethodInfo _show;
            private readonly FieldInfo _active;

            private NoModPopup(Type loc, Type modal, Type plugin)
            {
                _title = AccessTools.Property(loc, "SrvNoModTitle");
                _fair = AccessTools.Property(loc, "SrvFair");
                _body = AccessTools.Property(loc, "SrvNoModBody");
                _show = AccessTools.Method(modal, "Show", new[] { typeof(string), typeof(string) });
                _active = AccessTools.Field(plugin, "Active");
            }

            private bool Complete =>
                _title != null && _fair != null && _body != null && _show != null && _active != null;

            public static NoModPopup Resolve()
            {
                Type loc = TypeLookup.Find(LocType);
                Type modal = TypeLookup.Find(NoticeModalType);
                Type plugin = TypeLookup.Find(SeneaLPluginType);
                if (loc == null || modal == null || plugin == null)
                {
                    return null;
                }
                var popup = new NoModPopup(loc, modal, plugin);
                if (!popup.Complete)
                {
                    return null;
                }
                return popup;
            }

            public bool CanShow()
            {
                return Player.m_localPlayer != null && (bool)_active.GetValue(null);
            }

            public void Show()
            {
                string title = (string)_title.GetValue(null);
                // The fair text and the body are joined with a blank line between them.
                string body = (string)_fair.GetValue(null) + "\n\n" + (string)_body.GetValue(null);
                _show.Invoke(null, new object[] { title, body });
            }
        }
    }
}
