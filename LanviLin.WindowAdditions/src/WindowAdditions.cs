/*
 * Adapts this mod's HUD elements to SeneaL UI's HUD editor and keeps their looks applied while
 * they run. ElementTarget wraps one element's rig as an edit target, and its panel adds a size
 * slider and any extra switches and sliders that ElementContent registered under the element's id.
 * ElementLooks is ticked with the registered elements: it syncs each one's backdrop and caption
 * and scales its text. It also keeps the element settings that live in SeneaL UI's unsaved config
 * file, both by mirroring them into hidden entries of the saved prefs file and by packing their
 * non-default values into one kept string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SeneaLUI.Core.Prefs;
using Object = UnityEngine.Object;

namespace LanviLin
{
    /// <summary>
    /// The editor lists the element only while its rig is alive and switched on, and it allows
    /// editing only in the editor mode that matches the element's own mode.
    /// </summary>
    internal class ElementTarget : EditTarget
    {
        protected readonly ExtRig Rig;
        public readonly string Id;
        public readonly ElementMode Mode;
        /// <summary>
        /// The one builder is looked up by Id when the target is constructed, so options registered
        /// after that are not picked up.
        /// </summary>
        private readonly List<Action<List<EditOption>>> _content = new List<Action<List<EditOption>>>();

        public ElementTarget(ExtRig rig) : base(rig.E)
        {
            Rig = rig;
            string key = rig.E.Key ?? "";
            // Id is the key's text after its last dot, so a key ending in ".PartyHud" gives
            // "PartyHud". A key with no dot is used whole, since LastIndexOf gives -1 and the
            // substring then starts at 0.
            Id = key.Substring(key.LastIndexOf('.') + 1);
            Mode = SeneaLHud.ModeOf(Id);
            if (ElementContent.Options.TryGetValue(Id, out Action<List<EditOption>> content))
                _content.Add(content);
        }

        /// <summary>
        /// The mod's identifier may appear anywhere in the key and is matched ignoring case, but
        /// only for ExtTarget instances.
        /// </summary>
        public static bool Ours(EditTarget target) =>
            target is ExtTarget && target.E?.Key != null && target.E.Key.IndexOf("cybedex.valheim.lanvilin", StringComparison.OrdinalIgnoreCase) >= 0;

        public override bool HasPlace => true;
        public override bool HasCaption => true;
        public override bool HasColors => true;
        public override bool HasRotation => true;
        public override bool IsTab => Mode == ElementMode.Tab;
        public override string Name => Rig.Name;
        public override bool Present => Rig.Alive && E.On.Value;
        public override bool Editable => Present && Shown && Rig.Shown && SeneaLHud.EditorMode == Mode;
        public override string IdleLabel => Loc.HudIdleNothing;
        public override bool Shown
        {
            get => E.On.Value && !E.Hidden;
            // Setting false only hides the element and leaves On as it is, so it stays present and
            // can be shown again. Setting true also switches it on.
            set
            {
                if (value) E.On.Value = true;
                E.Hide.Value = !value;
            }
        }

        public override int Anim
        {
            get => (int)E.Anim.Value;
            set => E.Anim.Value = (Fx)value;
        }

        public override Rect Frame() => Rig.Frame();
        public override Vector2 Center() => Rig.Center();
        public override string[] AnimNames() => new[] { Loc.HudAnimFade, Loc.HudAnimSlide, Loc.HudAnimScale, Loc.HudAnimDrift };

        public override void Specific(List<EditOption> list)
        {
            list.Add(Sec(0, () => Loc.HudSecSize));
            // Size runs from 0.5 to 2 in steps of 0.05 and reads as a percent, so 1.25 shows
            // "125%". The label notes when the element has its own size.
            list.Add(Sl(0, () => Loc.HudEditSize + (E.OwnSize ? " · " + Loc.HudOwnNote : ""), 0.5f, 2f, 0.05f,
                () => E.Size.Value, v => E.Size.Value = v, v => Mathf.RoundToInt(v * 100f) + "%"));
            foreach (var content in _content) content(list);
        }

        public override void ResetExtra()
        {
            // The element is switched on and unhidden before its registered reset puts its extra
            // settings back to their defaults.
            E.On.Value = true;
            E.Hide.Value = false;
            if (ElementContent.Resets.TryGetValue(Id, out Action act)) act();
        }

        /// <summary>
        /// A null entry reads as off and ignores writes.
        /// </summary>
        public static EditToggle Toggle(string label, ConfigEntry<bool> entry) =>
            Tg(() => label, () => entry != null && entry.Value, on => { if (entry != null) entry.Value = on; });

        public static EditOption Section(string label) => Sec(1, () => label);
        public static EditOption Toggles(params EditToggle[] items) => Tgs(1, items);

        public static EditOption Slider(string label, ConfigEntry<int> entry, int min, int max) =>
            Sl(1, () => label, min, max, 1f, () => entry.Value, v => entry.Value = Mathf.RoundToInt(v), v => Mathf.RoundToInt(v).ToString());

        /// <summary>
        /// Float settings also move in whole steps, because the value is rounded with Mathf.Round,
        /// so 2.6 stores 3.
        /// </summary>
        public static EditOption Slider(string label, ConfigEntry<float> entry, float min, float max) =>
            Sl(1, () => label, min, max, 1f, () => entry.Value, v => entry.Value = Mathf.Round(v), v => Mathf.RoundToInt(v).ToString());
    }

    /// <summary>
    /// Elements are found in ExtElements.Elems under the mod's prefix plus the id, and every method
    /// here passes over ids that have no element there.
    /// </summary>
    internal sealed class ElementLooks : IElementLooks
    {
        private const float TextCheckSeconds = 0.5f;
        private const float KeepSeconds = 1f;
        private const float MirrorSeconds = 0.2f;

        /// <summary>
        /// Every public instance field of Elem whose type is a config entry. Unkept and Saved read
        /// these from each element and split them by the file they belong to.
        /// </summary>
        private static readonly FieldInfo[] Settings = typeof(Elem).GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(field => typeof(ConfigEntryBase).IsAssignableFrom(field.FieldType)).ToArray();
        /// <summary>
        /// SeneaL UI's "Quiet" config file, read by reflection. When it is null, Unkept and Saved
        /// yield nothing, so mirroring and keeping do nothing.
        /// </summary>
        private static readonly ConfigFile Unsaved = AccessTools.Field(typeof(Prefs), "Quiet")?.GetValue(null) as ConfigFile;
        /// <summary>
        /// The generic ConfigFile.Bind that takes a definition, a default and a description. When
        /// it is not found, SyncMirrors returns at once.
        /// </summary>
        private static readonly MethodInfo BindDefinition = typeof(ConfigFile).GetMethods().FirstOrDefault(m =>
            m.Name == "Bind" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3 &&
            m.GetParameters()[0].ParameterType == typeof(ConfigDefinition) && m.GetParameters()[2].ParameterType == typeof(ConfigDescription));

        /// <summary>
        /// Pairs an entry of the unsaved file with a hidden entry of the same definition in
        /// Prefs.Cfg. Last is the serialized value both were last known to share, and it tells
        /// which side changed.
        /// </summary>
        private sealed class Mirror
        {
            public ConfigEntryBase Entry;
            public string Last;
        }

        private sealed class State
        {
            public readonly BackdropSync Backdrop = new BackdropSync();
            /// <summary>
            /// Font sizes as first seen, so scaling always multiplies from the base and never
            /// compounds.
            /// </summary>
            public readonly Dictionary<TMP_Text, float> BaseSizes = new Dictionary<TMP_Text, float>();
            public ElemCaption Caption;
            public RectTransform CaptionSpace;
            public float NextTextCheck;
            public float Scale = 1f;
        }

        private readonly Dictionary<string, State> _states = new Dictionary<string, State>();
        /// <summary>
        /// Restore runs once for each id. SetGrow and SetLooks add ids directly, so a later Restore
        /// cannot overwrite what they set.
        /// </summary>
        private readonly HashSet<string> _restored = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A null value records a failed bind, so that bind is not retried.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, Mirror> _mirrors = new Dictionary<ConfigEntryBase, Mirror>();
        /// <summary>
        /// Parsed from the kept string on first use, then edited in place.
        /// </summary>
        private Dictionary<string, string> _kept;
        private float _nextKeep;
        private float _nextMirror;
        /// <summary>
        /// The active preset's keys are cached and re-read only when its path or write time
        /// changes.
        /// </summary>
        private string _activePath;
        private DateTime _activeWritten;
        private HashSet<string> _activeKeys;

        public static IElementLooks Create()
        {
            // The read's result is discarded; only the evaluation of ExtElements.Elems is wanted.
            _ = ExtElements.Elems;
            return new ElementLooks();
        }

        private static Elem Elem(string id) => ExtElements.Elems.TryGetValue("x.cybedex.valheim.lanvilin." + id, out Elem e) ? e : null;

        public float TextScale(string id)
        {
            Elem e = Elem(id);
            return e?.TextK != null ? e.TextK.Value : 1f;
        }

        public void Tick(ICollection<string> selfScaled)
        {
            foreach ((string id, RectTransform elementRect) in SeneaLHud.Registrations)
            {
                if (elementRect == null) continue;
                Elem element = Elem(id);
                if (element == null) continue;
                // The first time an id is seen, its kept values are applied before anything else
                // touches it.
                if (_restored.Add(id)) Restore(element);
                if (!_states.TryGetValue(id, out State state)) _states[id] = state = new State();
                RectTransform rect = SeneaLHud.LookRootOf(id, elementRect);
                state.Backdrop.Tick(element, rect);
                RectTransform space = elementRect.root as RectTransform;
                // The caption is built against the element's root transform, so it is rebuilt when
                // that root changes. A root that is not a RectTransform leaves no caption.
                if (state.Caption == null || state.CaptionSpace != space)
                {
                    state.CaptionSpace = space;
                    state.Caption = space != null ? new ElemCaption(element, space) : null;
                }
                // An inactive element, or one without LiveFrame, gives the caption an empty rect.
                state.Caption?.Tick(elementRect.gameObject.activeInHierarchy && element.LiveFrame != null ? element.LiveFrame() : Rect.zero, null);
                // Elements listed in selfScaled scale their own text and are left alone here.
                if (!selfScaled.Contains(id))
                    ScaleText(rect, state, element.TextK == null ? 1f : element.TextK.Value);
            }
            // Unscaled time keeps both timers running while game time is paused. Mirrors sync
            // every 0.2 s and kept values are stored every 1 s.
            if (Time.unscaledTime >= _nextMirror)
            {
                _nextMirror = Time.unscaledTime + MirrorSeconds;
                SyncMirrors();
            }
            if (Time.unscaledTime >= _nextKeep)
            {
                _nextKeep = Time.unscaledTime + KeepSeconds;
                Keep();
            }
        }

        private void SyncMirrors()
        {
            if (Prefs.Cfg == null || BindDefinition == null) return;
            bool saving = Prefs.Cfg.SaveOnConfigSet;
            bool changed = false;
            // Saving is held off so that each set does not write the file. The finally block
            // restores it and writes the file once if anything changed, even when a set throws.
            Prefs.Cfg.SaveOnConfigSet = false;
            try
            {
                foreach ((string id, RectTransform _) in SeneaLHud.Registrations)
                {
                    Elem element = Elem(id);
                    // Only elements that have already been restored take part, so kept values are
                    // applied before any mirror is bound.
                    if (element == null || !_restored.Contains(id)) continue;
                    foreach (ConfigEntryBase entry in Unkept(element))
                    {
                        // A new mirror counts as a change, because binding adds an entry to the
                        // file.
                        if (!_mirrors.TryGetValue(entry, out Mirror mirror)) { _mirrors[entry] = mirror = Bind(entry); changed = true; if (mirror == null) continue; }
                        if (mirror == null) continue;
                        string current = mirror.Entry.GetSerializedValue();
                        string value = entry.GetSerializedValue();
                        try
                        {
                            // Three cases are checked in order. If the mirror changed to its
                            // default and the active preset does not list its key, the unsaved
                            // value is written back into the mirror. Any other change to the
                            // mirror is copied into the unsaved entry. Otherwise a change on the
                            // unsaved side is copied to the mirror. For example, with Last "3", a
                            // mirror changed to "5" sets the entry to 5, while a mirror back at
                            // its default that the preset does not list is refilled with 3.
                            if (current != mirror.Last && current == Default(mirror.Entry) && !SavedInActive(mirror.Entry.Definition))
                            {
                                mirror.Entry.SetSerializedValue(value); mirror.Last = value; changed = true;
                            }
                            else if (current != mirror.Last)
                            {
                                entry.SetSerializedValue(current); mirror.Last = current;
                            }
                            else if (value != mirror.Last)
                            {
                                mirror.Entry.SetSerializedValue(value); mirror.Last = value; changed = true;
                            }
                        }
                        catch (Exception) { mirror.Last = current; }
                    }
                }
            }
            finally
            {
                Prefs.Cfg.SaveOnConfigSet = saving;
                if (saving && changed) Prefs.Cfg.Save();
            }
        }

        /// <summary>
        /// The default is written in the same serialized form GetSerializedValue gives, so the two
        /// can be compared as strings.
        /// </summary>
        private static string Default(ConfigEntryBase entry) => TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);

        private bool SavedInActive(ConfigDefinition definition)
        {
            string name = SeneaLConfig.ActiveProfile;
            string path = name == null ? null : Path.Combine(Paths.ConfigPath, "SeneaL-UI", "profiles", PresetFix.Safe(name) + ".slui");
            // With no active profile, or no file for it, every key counts as saved. A mirror reset
            // to its default is then copied into the unsaved entry.
            if (path == null || !File.Exists(path)) return true;
            DateTime written = File.GetLastWriteTimeUtc(path);
            if (_activeKeys == null || _activePath != path || _activeWritten != written)
            {
                _activePath = path; _activeWritten = written;
                _activeKeys = new HashSet<string>(PresetFix.Read(path).Select(pair => pair.Key), StringComparer.Ordinal);
            }
            // Keys take the form "Section/Key", the form PresetFix.Read yields.
            return _activeKeys.Contains(definition.Section + "/" + definition.Key);
        }

        private static Mirror Bind(ConfigEntryBase entry)
        {
            try
            {
                // The mirror is marked not browsable and keeps the original's description and
                // range.
                var description = new ConfigDescription(entry.Description?.Description ?? "", entry.Description?.AcceptableValues, new ConfigurationManagerAttributes { Browsable = false });
                MethodInfo generic = BindDefinition.MakeGenericMethod(entry.SettingType);
                ConfigEntryBase mirrored = (ConfigEntryBase)generic.Invoke(Prefs.Cfg, new object[] { entry.Definition, entry.DefaultValue, description });
                string stored = mirrored.GetSerializedValue();
                string serialized = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                // A stored value that differs from the default means the saved file already held
                // one, and it is adopted into the unsaved entry. Otherwise the unsaved entry's
                // current value seeds the mirror, so a stored value equal to the default cannot be
                // told from none.
                if (stored != serialized) entry.SetSerializedValue(stored); else mirrored.SetSerializedValue(entry.GetSerializedValue());
                return new Mirror { Entry = mirrored, Last = mirrored.GetSerializedValue() };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Entries whose file is the unsaved one. Saved yields all the others.
        /// </summary>
        private static IEnumerable<ConfigEntryBase> Unkept(Elem e) =>
            Unsaved == null ? Array.Empty<ConfigEntryBase>() : Settings.Select(field => field.GetValue(e) as ConfigEntryBase)
                .Where(entry => entry != null && entry.ConfigFile == Unsaved);

        private Dictionary<string, string> Kept()
        {
            if (_kept != null) return _kept;
            _kept = new Dictionary<string, string>(StringComparer.Ordinal);
            // The string holds "key=value" pairs joined by ';', with each side URI-escaped so ';'
            // and '=' inside values survive. For example, "Grow=2;Opacity=0.8" gives two pairs.
            // Pieces with no '=' or with an empty key are dropped.
            foreach (string pair in (ElementLook.Kept?.Value ?? "").Split(';'))
            {
                int cut = pair.IndexOf('=');
                if (cut > 0) _kept[Uri.UnescapeDataString(pair.Substring(0, cut))] = Uri.UnescapeDataString(pair.Substring(cut + 1));
            }
            return _kept;
        }

        private static IEnumerable<ConfigEntryBase> Saved(Elem e) =>
            Unsaved == null ? Array.Empty<ConfigEntryBase>() : Settings.Select(field => field.GetValue(e) as ConfigEntryBase)
                .Where(entry => entry != null && entry.ConfigFile != Unsaved);

        /// <summary>
        /// Pairs are keyed by the setting's key alone, without its section, so entries that share a
        /// key across elements share one kept value.
        /// </summary>
        private void Restore(Elem e)
        {
            Dictionary<string, string> kept = Kept();
            bool change = false;
            foreach (ConfigEntryBase entry in Saved(e))
            {
                if (!kept.TryGetValue(entry.Definition.Key, out string value)) continue;
                // A saved entry takes the kept value only while it still holds its default, so a
                // value saved since then wins. The pair is dropped from the kept string either
                // way.
                try { if (entry.GetSerializedValue() == Default(entry)) entry.SetSerializedValue(value); } catch (Exception) { }
                kept.Remove(entry.Definition.Key);
                change = true;
            }
            if (change && ElementLook.Kept != null)
                ElementLook.Kept.Value = string.Join(";", kept.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
            foreach (ConfigEntryBase entry in Unkept(e))
            {
                if (!kept.TryGetValue(entry.Definition.Key, out string value)) continue;
                // Unsaved entries always take the kept value. One that cannot be parsed is dropped
                // from the cache and leaves the string the next time it is rewritten.
                try { entry.SetSerializedValue(value); }
                catch (Exception) { kept.Remove(entry.Definition.Key); }
            }
        }

        private void Keep()
        {
            if (ElementLook.Kept == null) return;
            Dictionary<string, string> kept = Kept();
            bool change = false;
            foreach ((string id, RectTransform _) in SeneaLHud.Registrations)
            {
                Elem element = Elem(id);
                if (element == null || !_restored.Contains(id)) continue;
                foreach (ConfigEntryBase entry in Unkept(element))
                {
                    string value = entry.GetSerializedValue();
                    string key = entry.Definition.Key;
                    bool isDefault = value == TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                    // A default value removes the key, and a differing value adds or updates it;
                    // only then is the string rewritten. For example, Grow going from 2 back to
                    // its default removes "Grow=2".
                    if (isDefault ? kept.Remove(key) : !kept.TryGetValue(key, out string stored) || stored != value)
                    {
                        if (!isDefault) kept[key] = value;
                        change = true;
                    }
                }
            }
            if (change) ElementLook.Kept.Value = string.Join(";", kept.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        }

        private static void ScaleText(RectTransform rect, State state, float scale)
        {
            bool resolved = scale == state.Scale;
            // While the scale is unchanged, texts are checked at most every 0.5 s. A new scale is
            // applied at once.
            if (resolved && Time.unscaledTime < state.NextTextCheck) return;
            state.NextTextCheck = Time.unscaledTime + TextCheckSeconds;
            // Destroyed texts compare equal to null under Unity and are removed, so the map does
            // not keep discarded children.
            List<TMP_Text> gone = new List<TMP_Text>();
            foreach (TMP_Text text in state.BaseSizes.Keys)
                if (text == null) gone.Add(text);
            foreach (TMP_Text text in gone) state.BaseSizes.Remove(text);
            bool scaled = !resolved;
            state.Scale = scale;
            foreach (TMP_Text text in rect.GetComponentsInChildren<TMP_Text>(true))
            {
                // A text seen for the first time records its current size as its base. From there
                // on in this pass, the scale is applied to it and to each later text, and only
                // sizes that differ are written. For example, a base of 20 at scale 1.25 becomes
                // 25.
                if (!state.BaseSizes.TryGetValue(text, out float baseSize)) { state.BaseSizes[text] = baseSize = text.fontSize; scaled = true; }
                if (scaled && !Mathf.Approximately(text.fontSize, baseSize * scale)) text.fontSize = baseSize * scale;
            }
        }

        /// <summary>
        /// The tooltip text is built by a callback rather than here.
        /// </summary>
        public void Tip(RectTransform rect, string title, string body) =>
            Tooltip.Bind(rect, () => Tips.Text(new Tip(), title, body));

        public void SetGrow(string id, int grow)
        {
            Elem element = Elem(id);
            if (element?.Grow == null) return;
            // Marking the id restored keeps a later Restore from overwriting the grow. Keep then
            // runs at once instead of waiting for its timer.
            _restored.Add(id);
            element.Grow.Value = grow;
            Keep();
        }

        /// <summary>
        /// Looks are keyed by setting key. Saved entries change only where the map has that key,
        /// while unsaved entries missing from the map go back to their defaults. Each mirror is set
        /// to match and its Last is updated, so the next SyncMirrors finds nothing to copy back.
        /// Entries that fail are skipped.
        /// </summary>
        public void SetLooks(IReadOnlyDictionary<string, string> looks)
        {
            foreach ((string id, RectTransform _) in SeneaLHud.Registrations)
            {
                Elem element = Elem(id);
                if (element == null) continue;
                _restored.Add(id);
                foreach (ConfigEntryBase entry in Saved(element))
                {
                    if (!looks.TryGetValue(entry.Definition.Key, out string value)) continue;
                    try { entry.SetSerializedValue(value); } catch (Exception) { }
                }
                foreach (ConfigEntryBase entry in Unkept(element))
                {
                    try
                    {
                        if (looks.TryGetValue(entry.Definition.Key, out string value)) entry.SetSerializedValue(value);
                        else entry.BoxedValue = entry.DefaultValue;
                        if (_mirrors.TryGetValue(entry, out Mirror mirror) && mirror != null)
                        {
                            mirror.Entry.SetSerializedValue(entry.GetSerializedValue());
                            mirror.Last = mirror.Entry.GetSerializedValue();
                        }
                    }
                    catch (Exception) { }
                }
            }
            Keep();
        }
    }
}
