using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// The "SeneaL UI Keys" section. SeneaL UI reads a number of its keys as constants, and the
/// published build carries no setting for them.
///
/// This section looks for each literal in the IL of the method that reads it. A read it
/// cannot find there gets no setting, and it keeps out of the way.
///
/// Each matching ZInput.GetKey / ZInput.GetKeyDown call is swapped for a wrapper that takes
/// the setting's index as an extra argument. The wrapper falls back to the original read
/// whenever the redirect is not active.
///
/// The keys follow the settings in the player's own world, or while the unlock holds and the
/// server rules allow this section. A policy package from a SeneaL UI server, or a change of
/// connection, puts SeneaL UI's own keys back.
internal sealed class SeneaLKeys
{
    private const string Section = "SeneaL UI Keys";

    private const string PatchId = "cybedex.valheim.lanvilin.keys";
    private const string GuardId = "cybedex.valheim.lanvilin.keys.guard";

    // Reached from the static patch and wrapper methods.
    private static SeneaLKeys? _current;

    private readonly ManualLogSource _log;
    private readonly PolicyUnlock _unlock;
    private readonly Harmony _patches = new(PatchId);
    private readonly Harmony _guard = new(GuardId);
    private readonly List<Binding> _bindings = [];
    private readonly List<Site> _sites = [];

    private bool _eligible;
    private bool _applied;
    private bool _guardApplied;

    /// Set when the redirect could not be applied. The settings then stay off until the game
    /// restarts.
    private bool _broken;

    private SeneaLKeys(ManualLogSource log, PolicyUnlock unlock)
    {
        _log = log;
        _unlock = unlock;
    }

    /// Returns null when there is no unlock, when ZInput's reads cannot be found, or when this
    /// SeneaL UI build reads none of these keys.
    public static SeneaLKeys? Resolve(ConfigFile cfg, ManualLogSource log, PolicyUnlock? unlock)
    {
        if (unlock is null || GetKey is null || GetKeyDown is null) return null;

        var keys = new SeneaLKeys(log, unlock);

        var steps = TypeLookup.Find("SeneaLUI.Core.StepKeys");
        var craftView = TypeLookup.Find("SeneaLUI.Inv.CraftView");
        var modsView = TypeLookup.Find("SeneaLUI.Hud.ModsView");
        var splitView = TypeLookup.Find("SeneaLUI.Inv.SplitView");
        var enchantView = TypeLookup.Find("SeneaLUI.Mods.EnchantView");
        var chords = TypeLookup.Find("SeneaLUI.Core.Chords");
        var plugin = TypeLookup.Find("SeneaLUI.Plugin");

        var mult = steps is null ? null : AccessTools.PropertyGetter(steps, "Mult");
        var craft = steps is null ? null : AccessTools.PropertyGetter(steps, "Craft");

        keys.Bind(cfg, "Amount Step 10 Key", KeyCode.LeftShift,
            "Held on SeneaL UI's amount arrows (store, skills, smelter and other amount rows) to step by 10.",
            (mult, Shift));

        keys.Bind(cfg, "Amount Step 5 Key", KeyCode.LeftControl,
            "Held on SeneaL UI's amount arrows to step by 5.",
            (mult, Ctrl));

        keys.Bind(cfg, "Craft Step 10 Key", KeyCode.LeftControl,
            "Held on SeneaL UI's craft amount arrows to step by 10.",
            (craft, Ctrl));

        keys.Bind(cfg, "Craft Step 5 Key", KeyCode.LeftShift,
            "Held on SeneaL UI's craft amount arrows to step by 5.",
            (craft, Shift));

        keys.Bind(cfg, "Craft Queue Key", KeyCode.LeftShift,
            "Held while clicking Craft in SeneaL UI's crafting window to add the recipe to the "
                + "craft queue.",
            (Method(craftView, "OnCraft"), Shift));

        keys.Bind(cfg, "Craft Ten Key", KeyCode.LeftControl,
            "Held in SeneaL UI's crafting window to craft up to 10 at once.",
            (Method(craftView, "TickDetail"), Ctrl));

        keys.Bind(cfg, "Mod Settings Zoom Key", KeyCode.LeftControl,
            "Held while turning the mouse wheel in SeneaL UI's mod settings window to make "
                + "the window larger or smaller.",
            (Method(modsView, "Update"), Ctrl));

        keys.Bind(cfg, "Split Less Key", KeyCode.LeftArrow,
            "In SeneaL UI's split dialog, takes 1 off the amount.",
            (Method(splitView, "Keys"), [KeyCode.LeftArrow]));

        keys.Bind(cfg, "Split More Key", KeyCode.RightArrow,
            "In SeneaL UI's split dialog, adds 1 to the amount.",
            (Method(splitView, "Keys"), [KeyCode.RightArrow]));

        keys.Bind(cfg, "Split Confirm Key", KeyCode.Return,
            "Confirms SeneaL UI's split dialog. Keypad Enter also confirms it.",
            (Method(splitView, "Keys"), [KeyCode.Return]));

        keys.Bind(cfg, "Enchant Key", KeyCode.Space,
            "Enchants the item in SeneaL UI's enchanting window.",
            (Method(enchantView, "Tick"), [KeyCode.Space]));

        keys.Bind(cfg, "Enchant Confirm Key", KeyCode.Return,
            "Also enchants the item in SeneaL UI's enchanting window. Keypad Enter also does.",
            (Method(enchantView, "Tick"), [KeyCode.Return]));

        keys.Bind(cfg, "Shortcut Block Key", KeyCode.LeftAlt,
            "While held, SeneaL UI's shortcuts made of a single key do not fire.",
            (Method(chords, "Claim"), Alt),
            (Method(plugin, "Pressed"), Alt));

        if (keys._sites.Count == 0)
        {
            log.LogWarning("This SeneaL UI build reads none of the fixed keys the SeneaL UI Keys "
                           + "settings replace, so they do nothing.");
            return null;
        }

        _current = keys;
        unlock.Granted += _ => keys.Granted();
        return keys;
    }

    private static MethodInfo? Method(Type? type, string name) =>
        type is null ? null : AccessTools.Method(type, name);

    private void Bind(
        ConfigFile cfg, string key, KeyCode value, string description,
        params (MethodInfo? Method, KeyCode[] Codes)[] reads)
    {
        var sites = reads
            .Where(read => read.Method is not null)
            .SelectMany(read => read.Codes
                .Where(code => Reads(read.Method!, code))
                .Select(code => (read.Method!, code)))
            .ToList();
        if (sites.Count == 0) return;

        int index = _bindings.Count;
        var entry = cfg.Bind(Section, key,
            new KeyboardShortcut(value),
            description + " Used in your own world and on servers without SeneaL UI; "
                + "a SeneaL UI server keeps its own keys.");
        _bindings.Add(new Binding(entry, new KeyboardShortcut(value)));
        foreach (var (readMethod, code) in sites)
            _sites.Add(new Site(readMethod, code, index));
    }

    /// Whether a method reads the key through ZInput, judged from its original instructions.
    private static bool Reads(MethodInfo method, KeyCode code)
    {
        try
        {
            var instructions = PatchProcessor.GetOriginalInstructions(method);
            for (int i = 2; i < instructions.Count; i++)
            {
                if ((instructions[i].Calls(GetKey!) || instructions[i].Calls(GetKeyDown!))
                    && Constant(instructions[i - 2], out int literal) && literal == (int)code)
                    return true;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return false;
    }

    private bool Changed => _bindings.Any(binding => !binding.Entry.Value.Equals(binding.Default));

    /// The unlock's event: the state is looked at again right away.
    private void Granted()
    {
        _eligible = true;
        Tick();
    }

    public void Tick()
    {
        if (_guardApplied && !_applied)
        {
            _guard.UnpatchAll(_guard.Id);
            _guardApplied = false;
        }

        if (_unlock.OwnWorld) _eligible = true;
        else if (!_unlock.IsUnlocked) _eligible = false;

        bool want = _eligible && !_broken && Changed && ServerRules.Allows("SeneaLKeys");

        if (want && !_applied) Apply();
        else if (!want && _applied) Remove("the unlock ended or every key is back at SeneaL UI's own");
    }

    public void Shutdown()
    {
        _patches.UnpatchAll(_patches.Id);
        _guard.UnpatchAll(_guard.Id);
        _applied = false;
        _guardApplied = false;
    }

    private void Apply()
    {
        try
        {
            // Watches for a policy package or a connection change, which take the keys back.
            if (!_guardApplied)
            {
                _guard.Patch(AccessTools.Method(typeof(ZRpc), nameof(ZRpc.HandlePackage)),
                    prefix: Guard(nameof(BeforePackage)));
                _guard.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.StopAll)),
                    prefix: Guard(nameof(BeforeConnectionChange)));
                _guard.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
                    prefix: Guard(nameof(BeforeConnectionChange)));
                _guardApplied = true;
            }

            var redirect = new HarmonyMethod(AccessTools.Method(typeof(SeneaLKeys), nameof(Redirect)));
            foreach (var method in _sites.Select(site => site.Method).Distinct())
                _patches.Patch(method, transpiler: redirect);

            _applied = true;
            _log.LogInfo("SeneaL UI's fixed keys follow the SeneaL UI Keys settings on this server.");
        }
        catch (Exception e)
        {
            // This section cannot know which redirect failed to apply, so it leaves none behind.
            _broken = true;
            _patches.UnpatchAll(_patches.Id);
            _applied = false;
            _log.LogWarning("Could not move SeneaL UI's fixed keys ("
                            + e.GetBaseException().Message
                            + "); the SeneaL UI Keys settings stay off until the game restarts.");
        }
    }

    /// A prefix that runs ahead of other prefixes.
    private static HarmonyMethod Guard(string name) =>
        new(AccessTools.Method(typeof(SeneaLKeys), name)) { priority = Priority.First };

    private void Remove(string why)
    {
        _patches.UnpatchAll(_patches.Id);
        _applied = false;
        _log.LogInfo("SeneaL UI's fixed keys are back (" + why + ").");
    }

    private static void BeforePackage(ZPackage package)
    {
        var keys = _current;
        if (keys is null || !keys._applied) return;
        int start = package.GetPos();
        if (package.Size() - start < 4) return;
        int rpc = package.ReadInt();
        package.SetPos(start);
        if (rpc == PolicyRpc)
        {
            keys._eligible = false;
            keys.Remove("the server runs SeneaL UI");
        }
    }

    private static void BeforeConnectionChange()
    {
        var keys = _current;
        if (keys is null) return;
        keys._eligible = false;
        if (keys._applied) keys.Remove("the connection changed");
    }

    /// Each known key read becomes a call to the wrapper, with the setting's index pushed
    /// after the original two arguments. Only the literal value is compared, never a raw
    /// operand.
    private static IEnumerable<CodeInstruction> Redirect(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var list = instructions.ToList();
        var keys = _current;
        for (int i = 2; i < list.Count; i++)
        {
            bool down = list[i].Calls(GetKeyDown!);
            if (!down && !list[i].Calls(GetKey!)) continue;
            if (!Constant(list[i - 2], out int code)) continue;

            var site = keys!._sites.FirstOrDefault(
                s => s.Method == __originalMethod && (int)s.Code == code);
            if (site is null) continue;

            var call = new CodeInstruction(OpCodes.Call, AccessTools.Method(
                typeof(SeneaLKeys), down ? nameof(Down) : nameof(Held)));
            call.labels.AddRange(list[i].labels);
            call.blocks.AddRange(list[i].blocks);
            list[i] = call;
            list.Insert(i, new CodeInstruction(OpCodes.Ldc_I4, site.Index));
            i++;
        }
        return list;
    }

    private static bool Constant(CodeInstruction instruction, out int value)
    {
        value = 0;
        if (instruction.opcode == OpCodes.Ldc_I4 || instruction.opcode == OpCodes.Ldc_I4_S)
        {
            value = Convert.ToInt32(instruction.operand);
            return true;
        }
        return false;
    }

    private static bool Held(KeyCode code, bool ignoreFocus, int index)
    {
        var keys = _current;
        return keys is not null && keys._applied
            ? KeyInput.Held(keys._bindings[index].Entry.Value)
            : ZInput.GetKey(code, ignoreFocus);
    }

    private static bool Down(KeyCode code, bool ignoreFocus, int index)
    {
        var keys = _current;
        return keys is not null && keys._applied
            ? KeyInput.Down(keys._bindings[index].Entry.Value)
            : ZInput.GetKeyDown(code, ignoreFocus);
    }

    private static readonly int PolicyRpc = "SeneaLUI_Policy".GetStableHashCode();

    private static readonly MethodInfo? GetKey = AccessTools.Method(
        typeof(ZInput), nameof(ZInput.GetKey), [typeof(KeyCode), typeof(bool)]);
    private static readonly MethodInfo? GetKeyDown = AccessTools.Method(
        typeof(ZInput), nameof(ZInput.GetKeyDown), [typeof(KeyCode), typeof(bool)]);

    private static readonly KeyCode[] Shift = [KeyCode.LeftShift, KeyCode.RightShift];
    private static readonly KeyCode[] Ctrl = [KeyCode.LeftControl, KeyCode.RightControl];
    private static readonly KeyCode[] Alt = [KeyCode.LeftAlt, KeyCode.RightAlt];

    private sealed record Binding(ConfigEntry<KeyboardShortcut> Entry, KeyboardShortcut Default);

    private sealed record Site(MethodInfo Method, KeyCode Code, int Index);
}
