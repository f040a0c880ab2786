using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// SmartCraftStorage counts nearby chests when crafting, SeneaL UI counts only its own
/// answers. This patches SeneaL UI's own answers (<c>Stock</c>'s Count, FromChests, Have
/// and Remove) so that, in one of SmartCraftStorage's crafting or building contexts, nearby
/// chests are counted with SmartCraftStorage's own helpers
/// (<c>CraftingChestAccess.InventoryChestPatches</c>, <c>Shared.NearbyContainers</c>,
/// <c>Shared.UnlockedInventory</c>) and its own radius. Only the local player is answered,
/// and counting stops as soon as the server speaks SeneaL UI's policy or the connection
/// changes.
/// </summary>
internal sealed class SmartCraftChests
{
    public const string SmartCraftGuid = "com.nornevo.smartcraftstorage";
    public const string BridgeGuid = "cybedex.valheim.smartcraftstorageforsenealui";

    private const string PatchId = "cybedex.valheim.lanvilin.smartcraft";
    private const string GuardId = "cybedex.valheim.lanvilin.smartcraft.guard";

    private static readonly int PolicyRpc = "SeneaLUI_Policy".GetStableHashCode();

    private static SmartCraftChests _current;

    /// <summary>
    /// Builds the patch, or returns null when it does not apply: SmartCraftStorage
    /// missing or its bridge installed, or either mod's symbols missing.
    /// Callers treat null as "do not count SmartCraftStorage chests".
    /// </summary>
    public static SmartCraftChests Resolve(ConfigFile cfg, ManualLogSource log, PolicyUnlock unlock)
    {
        if (!Chainloader.PluginInfos.ContainsKey(SmartCraftGuid))
        {
            return null;
        }

        var on = cfg.Bind(
            "Compatibility",
            "Count SmartCraftStorage Chests",
            true,
            "With SmartCraftStorage installed, SeneaL UI's crafting window and build panel show, and its chest crafting takes, what SmartCraftStorage finds in nearby chests by SmartCraftStorage's own radius and rules, instead of SeneaL UI's own chest scan. Only in your own world and on servers without SeneaL UI.");

        if (Chainloader.PluginInfos.ContainsKey(BridgeGuid))
        {
            log.LogInfo("SmartCraftStorage for SeneaL UI is installed and counts SmartCraftStorage's chests itself; "
                + "Count SmartCraftStorage Chests stands down.");
            return null;
        }

        var stock = TypeLookup.Find("SeneaLUI.Core.Stock");
        var context = AccessTools.Method(TypeLookup.Find("SmartCraftStorage.CraftingChestAccess.InventoryChestPatches"), "IsCraftingOrBuildingContext");
        var find = AccessTools.Method(TypeLookup.Find("SmartCraftStorage.Shared.NearbyContainers"), "Find", new[] { typeof(Vector3), typeof(float), typeof(Player) });
        var radius = AccessTools.Field(TypeLookup.Find("SmartCraftStorage.Config.ModConfig"), "CraftingChestRadius")?.GetValue(null) as ConfigEntry<float>;
        var countUnlocked = AccessTools.Method(TypeLookup.Find("SmartCraftStorage.Shared.UnlockedInventory"), "CountItems", new[] { typeof(Inventory), typeof(string), typeof(int), typeof(bool) });
        var countCache = TypeLookup.Find("SmartCraftStorage.Shared.ChestCountCache");
        var own = stock == null ? null : AccessTools.Method(stock, "Own", new[] { typeof(Inventory), typeof(string), typeof(int) });
        var seams = stock == null ? Array.Empty<MethodInfo>() : new[]
        {
            AccessTools.Method(stock, "Count", new[] { typeof(Player), typeof(string), typeof(int) }),
            AccessTools.Method(stock, "FromChests", new[] { typeof(Player), typeof(string) }),
            AccessTools.Method(stock, "Have", new[] { typeof(Player), typeof(string) }),
            AccessTools.Method(stock, "Remove", new[] { typeof(Player), typeof(string), typeof(int), typeof(int) })
        };

        if (unlock == null || own == null || context == null || find == null || radius == null || countUnlocked == null || countCache == null
            || Array.Exists(seams, target => target == null))
        {
            log.LogWarning("SmartCraftStorage or SeneaL UI has an unknown shape; "
                + "Count SmartCraftStorage Chests is off.");
            return null;
        }

        var chests = new SmartCraftChests(
            log, unlock, on, seams,
            AccessTools.MethodDelegate<Func<Inventory, string, int, int>>(own),
            context, find, radius,
            AccessTools.MethodDelegate<Func<Inventory, string, int, bool, int>>(countUnlocked),
            AccessTools.Method(countCache, "TryGet"),
            AccessTools.Method(countCache, "Store"));

        _current = chests;
        unlock.Granted += _ =>
        {
            chests._eligible = true;
            chests.Tick();
        };
        return chests;
    }

    private SmartCraftChests(ManualLogSource log, PolicyUnlock unlock, ConfigEntry<bool> on, MethodInfo[] targets,
        Func<Inventory, string, int, int> own, MethodInfo context, MethodInfo find,
        ConfigEntry<float> radius, Func<Inventory, string, int, bool, int> countUnlocked,
        MethodInfo cacheGet, MethodInfo cacheStore)
    {
        _log = log;
        _unlock = unlock;
        _on = on;
        _targets = targets;
        _own = own;
        _context = context;
        _find = find;
        _radius = radius;
        _countUnlocked = countUnlocked;
        _cacheGet = cacheGet;
        _cacheStore = cacheStore;
    }

    /// <summary>
    /// Applies or removes the patch to match eligibility, the policy, the patch setting
    /// and the server's allow list. Cheap once it matches, so it runs every frame.
    /// </summary>
    public void Tick()
    {
        if (_guardApplied && !_applied)
        {
            _guard.UnpatchAll(_guard.Id);
            _guardApplied = false;
        }

        // The own world never sends a policy, so its chests are this player's own.
        if (_unlock.OwnWorld)
        {
            _eligible = true;
        }
        else if (!_unlock.IsUnlocked)
        {
            _eligible = false;
        }

        bool want = _on.Value && ServerRules.Allows("SmartCraftChests") && _eligible && !_broken;

        if (want && !_applied)
        {
            Apply();
        }
        else if (!want && _applied)
        {
            Remove();
        }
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
            if (!_guardApplied)
            {
                var beforePackage = new HarmonyMethod(AccessTools.Method(typeof(SmartCraftChests), nameof(BeforePackage))) { priority = Priority.First };
                _guard.Patch(AccessTools.Method(typeof(ZRpc), nameof(ZRpc.HandlePackage)), prefix: beforePackage);
                var beforeConnectionChange = new HarmonyMethod(AccessTools.Method(typeof(SmartCraftChests), nameof(BeforeConnectionChange))) { priority = Priority.First };
                _guard.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.StopAll)), prefix: beforeConnectionChange);
                _guard.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), prefix: beforeConnectionChange);
                _guardApplied = true;
            }

            var names = new[] { nameof(Count), nameof(FromChests), nameof(Have), nameof(Take) };
            for (int i = 0; i < _targets.Length; i++)
            {
                _patches.Patch(_targets[i], prefix: new HarmonyMethod(AccessTools.Method(typeof(SmartCraftChests), names[i])));
            }

            _applied = true;
            _log.LogInfo("SeneaL UI counts SmartCraftStorage's chests on this server.");
        }
        catch (Exception e)
        {
            // Patch once or remember it failed: Tick runs every frame.
            _broken = true;
            _patches.UnpatchAll(_patches.Id);
            _applied = false;
            _log.LogWarning("Could not count SmartCraftStorage's chests in SeneaL UI ("
                + e.GetBaseException().Message + "); Count SmartCraftStorage Chests stays off until the game restarts.");
        }
    }

    private void Remove()
    {
        _patches.UnpatchAll(_patches.Id);
        _applied = false;
    }

    // Runs before the package is read. A message whose first integer is SeneaL UI's
    // policy id means the server runs SeneaL UI itself, so counting stops.
    private static void BeforePackage(ZPackage package)
    {
        SmartCraftChests current = _current;
        if (current == null || !current._applied)
        {
            return;
        }

        int position = package.GetPos();
        if (package.Size() - position < 4)
        {
            return;
        }

        int type = package.ReadInt();
        package.SetPos(position);
        if (type == PolicyRpc)
        {
            current._eligible = false;
            current.Remove();
        }
    }

    /// <summary>
    /// Stops counting chests the moment the connection changes, so a later world is
    /// never counted before it has been found eligible.
    /// </summary>
    private static void BeforeConnectionChange()
    {
        SmartCraftChests current = _current;
        if (current == null)
        {
            return;
        }

        current._eligible = false;
        if (current._applied)
        {
            current.Remove();
        }
    }

    /// <summary>The player whose panel the seam answers for; remote players keep the game's own answers.</summary>
    private static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

    private static bool Count(Player p, string name, int quality, ref int __result)
    {
        if (!IsLocal(p))
        {
            return true;
        }

        __result = _current._own(p.GetInventory(), name, quality) + _current.ChestTotal(p, name, quality);
        return false;
    }

    private static bool FromChests(Player p, string name, ref int __result)
    {
        if (!IsLocal(p))
        {
            return true;
        }

        __result = _current.ChestTotal(p, name, -1); // every quality
        return false;
    }

    private static bool Have(Player p, string name, ref bool __result)
    {
        if (!IsLocal(p))
        {
            return true;
        }

        __result = p.GetInventory().HaveItem(name, true);
        return false;
    }

    private static bool Take(Player p, string name, int amount, int quality)
    {
        if (!IsLocal(p))
        {
            return true;
        }

        p.GetInventory().RemoveItem(name, amount, quality, true);
        return false;
    }

    /// <summary>
    /// Nearby chests with their lock respected, in SmartCraftStorage's own radius, while
    /// SmartCraftStorage reports a crafting or building context — zero otherwise.
    /// quality -1 counts every tier.
    /// </summary>
    private int ChestTotal(Player p, string name, int quality)
    {
        object[] args = { p.GetInventory(), null };
        if (!(bool)_context.Invoke(null, args) || !(args[1] is Player player))
        {
            return 0;
        }

        object[] cached = { name, quality, true, 0 };
        if ((bool)_cacheGet.Invoke(null, cached))
        {
            return (int)cached[3];
        }

        int total = 0;
        foreach (Container container in (IEnumerable<Container>)_find.Invoke(null, new object[] { player.transform.position, _radius.Value, player }))
        {
            total += _countUnlocked(container.GetInventory(), name, quality, true);
        }

        _cacheStore.Invoke(null, new object[] { name, quality, true, total });
        return total;
    }

    private readonly ManualLogSource _log;
    private readonly PolicyUnlock _unlock;
    private readonly ConfigEntry<bool> _on;
    private readonly MethodInfo[] _targets;
    private readonly Func<Inventory, string, int, int> _own;
    private readonly MethodInfo _context;
    private readonly MethodInfo _find;
    private readonly ConfigEntry<float> _radius;
    private readonly Func<Inventory, string, int, bool, int> _countUnlocked;
    private readonly MethodInfo _cacheGet;
    private readonly MethodInfo _cacheStore;

    private bool _eligible;
    private bool _applied;
    private bool _guardApplied;
    private bool _broken; // a hook that resolved then failed; patch once
    private readonly Harmony _patches = new(PatchId);
    private readonly Harmony _guard = new(GuardId);
}
