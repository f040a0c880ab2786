// Stand-in for SeneaL UI's HUD-editor targets and options (EditTarget, ExtTarget, ExtRig, ExtElements, EditOption): plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SeneaLUI.Core;
using UnityEngine;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace SeneaLUI.Hud
{
    public enum EditKind
    {
        Section,
        Slider,
        Toggles,
        Choice,
        Combo
    }

    /// <summary>One switch of a toggles row.</summary>
    public sealed class EditToggle
    {
        public Func<string> Label;
        public Func<bool> Get;
        public Action<bool> Set;
    }

    /// <summary>One row of the editor's settings panel.</summary>
    public class EditOption
    {
        public int Tab;
        public EditKind Kind;
        public Func<string> Label;
        public Func<bool> Enabled;
        public Func<string[]> Names;
        public Func<int> GetI;
        public Action<int> SetI;
        public float Min;
        public float Max;
        public float Step;
        public Func<float> GetF;
        public Action<float> SetF;
        public Func<float, string> Format;
        public EditToggle[] Items;
    }

    /// <summary>Something the HUD editor can select, place and set.</summary>
    public abstract class EditTarget
    {
        /// <summary>The targets the selected one can be attached to, the tail of its attach choices.</summary>
        public static readonly List<EditTarget> Candidates = new List<EditTarget>();

        public readonly Elem E;

        /// <summary>The target this one is attached to; null when free.</summary>
        public EditTarget Attached;

        protected EditTarget(Elem e)
        {
            E = e;
        }

        public bool Available => E != null;

        public virtual bool HasPlace => true;

        public virtual bool HasCaption => false;

        public virtual bool HasColors => false;

        public virtual bool HasRotation => false;

        public virtual bool IsTab => false;

        public virtual bool Present => E != null && (E.On == null || E.On.Value);

        public virtual bool Editable => Present && Shown;

        public virtual string Name => E?.Key ?? "";

        public virtual string IdleLabel => Loc.HudIdleNothing;

        public virtual bool Shown
        {
            get => E != null && (E.On == null || E.On.Value) && !E.Hidden;
            set
            {
                if (E == null) return;
                if (value && E.On != null) E.On.Value = true;
                if (E.Hide != null) E.Hide.Value = !value;
            }
        }

        public virtual int Anim
        {
            get => E?.Anim == null ? 0 : (int)E.Anim.Value;
            set
            {
                if (E?.Anim != null) E.Anim.Value = (Fx)value;
            }
        }

        public virtual Rect Frame() => E?.LiveFrame != null ? E.LiveFrame() : Rect.zero;

        public virtual Vector2 Center() => Frame().center;

        public virtual string[] AnimNames() => new[] { Loc.HudAnimFade, Loc.HudAnimSlide, Loc.HudAnimScale, Loc.HudAnimDrift };

        /// <summary>The options only this kind of target has.</summary>
        public virtual void Specific(List<EditOption> list)
        {
        }

        /// <summary>What a reset puts back beyond place, size and grow.</summary>
        public virtual void ResetExtra()
        {
        }

        /// <summary>The settings panel's rows for this target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<EditOption> Options()
        {
            var list = new List<EditOption>();
            list.Add(Tgs(0, Tg(() => "Shown", () => Shown, on => Shown = on)));
            if (HasPlace && E?.Grow != null)
            {
                list.Add(new EditOption
                {
                    Tab = 0,
                    Kind = EditKind.Choice,
                    Label = () => "Grows",
                    Names = () => new[] { Loc.HudGrowAnchor, Loc.HudGrowCenter, Loc.HudGrowRight, Loc.HudGrowLeft, Loc.HudGrowUp, Loc.HudGrowDown },
                    GetI = () => E.Grow.Value,
                    SetI = i => E.Grow.Value = i,
                });
            }
            if (HasPlace)
            {
                Candidates.Clear();
                if (HudEditor._i != null && HudEditor._i._targets != null)
                {
                    Candidates.AddRange(HudEditor._i._targets.Where(t => t != null && t != this && t.HasPlace));
                }
                list.Add(new EditOption
                {
                    Tab = 0,
                    Kind = EditKind.Choice,
                    Label = () => "Attached To",
                    Names = AttachNames,
                    GetI = () => Attached == null ? 0 : Candidates.IndexOf(Attached) + 1,
                    SetI = i => Attached = i >= 1 && i <= Candidates.Count ? Candidates[i - 1] : null,
                });
            }
            string[] anims = AnimNames();
            if (anims != null && anims.Length > 0)
            {
                list.Add(new EditOption
                {
                    Tab = 0,
                    Kind = EditKind.Choice,
                    Label = () => "Animation",
                    Names = AnimNames,
                    GetI = () => Anim,
                    SetI = i => Anim = i,
                });
            }
            Specific(list);
            return list;
        }

        /// <summary>"None", then the name of every candidate.</summary>
        public string[] AttachNames() => new[] { "None" }.Concat(Candidates.Select(c => c.Name)).ToArray();

        /// <summary>Puts place, size and grow back to their defaults, then what the target adds.</summary>
        public void Reset()
        {
            if (E != null)
            {
                foreach (BepInEx.Configuration.ConfigEntryBase entry in new BepInEx.Configuration.ConfigEntryBase[] { E.PosX, E.PosY, E.Size, E.Grow })
                {
                    if (entry != null) entry.BoxedValue = entry.DefaultValue;
                }
            }
            Attached = null;
            ResetExtra();
        }

        public static EditOption Sec(int tab, Func<string> label) =>
            new EditOption { Tab = tab, Kind = EditKind.Section, Label = label };

        public static EditOption Sl(int tab, Func<string> label, float min, float max, float step, Func<float> get,
            Action<float> set, Func<float, string> fmt) =>
            new EditOption { Tab = tab, Kind = EditKind.Slider, Label = label, Min = min, Max = max, Step = step, GetF = get, SetF = set, Format = fmt };

        public static EditToggle Tg(Func<string> label, Func<bool> get, Action<bool> set) =>
            new EditToggle { Label = label, Get = get, Set = set };

        public static EditOption Tgs(int tab, params EditToggle[] items) =>
            new EditOption { Tab = tab, Kind = EditKind.Toggles, Items = items };
    }

    /// <summary>A target for one of SeneaL UI's own HUD elements.</summary>
    public sealed class ElTarget : EditTarget
    {
        public readonly HudRoot.El El;

        public ElTarget(HudRoot.El el) : base(el.P)
        {
            El = el;
        }

        public override Rect Frame() => E?.LiveFrame != null ? E.LiveFrame() : HudNodes.ScreenRect(El.Layer);
    }

    /// <summary>A target for an element another mod added.</summary>
    public class ExtTarget : EditTarget
    {
        public readonly ExtRig _rig;

        public ExtTarget(ExtRig rig) : base(rig.E)
        {
            _rig = rig;
        }

        public override string Name => _rig.Name;

        public override bool Present => _rig.Alive;

        public override Rect Frame() => _rig.Frame();

        public override Vector2 Center() => _rig.Center();
    }

    /// <summary>The rig of an element another mod added: its settings, title and root.</summary>
    public sealed class ExtRig : ElemRig
    {
        public readonly string Owner;
        public readonly string Name;

        /// <summary>Set by the owner while the element's content keeps changing.</summary>
        public bool Busy { get; set; }

        public ExtRig(string owner, string name, Elem e, RectTransform root) : base(e, root)
        {
            Owner = owner;
            Name = name;
        }
    }

    /// <summary>The elements other mods added, by key "x.owner.id".</summary>
    public static class ExtElements
    {
        public static readonly Dictionary<string, Elem> Elems = new Dictionary<string, Elem>();
        public static readonly List<ExtRig> Rigs = new List<ExtRig>();

        public static string KeyOf(string owner, string id) => "x." + owner + "." + id;

        public static ExtRig Add(string owner, string id, string title, Elem e, RectTransform root)
        {
            string key = KeyOf(owner, id);
            Elems[key] = e;
            if (e.LiveFrame == null) e.LiveFrame = () => HudNodes.ScreenRect(root);
            Rigs.RemoveAll(r => r.E != null && r.E.Key == key);
            var rig = new ExtRig(owner, title, e, root);
            Rigs.Add(rig);
            return rig;
        }

        public static void Remove(ExtRig rig)
        {
            if (rig != null) Rigs.Remove(rig);
        }
    }
}
