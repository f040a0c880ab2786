using System.Collections.Generic;
using HarmonyLib;

namespace LanviLin;

// The game's live world objects, kept as they wake rather than searched for each time: a loaded world holds thousands of rocks and bushes, so asking the registry for every kind on every scan of a ward would walk most of the world for each ward looked at.
internal static class SceneObjects
{
    public static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();
    public static readonly List<Ship> Ships = new List<Ship>();
    public static readonly List<Container> Containers = new List<Container>();

    // the game's own list of carts in the world, read as it is rather than rebuilt
    public static IReadOnlyList<Vagon> Carts => Vagon.m_instances;
    public static readonly List<Fireplace> Fires = new List<Fireplace>();
    public static readonly List<TombStone> Graves = new List<TombStone>();
    public static readonly List<Pickable> Pickables = new List<Pickable>();
    public static readonly List<Smelter> Smelters = new List<Smelter>();
    public static readonly List<Fermenter> Fermenters = new List<Fermenter>();
    public static readonly List<CookingStation> CookingStations = new List<CookingStation>();

    // the live ones of a list: the null entries left in it by destroyed objects are removed
    // from the list itself, which is then returned
    public static List<T> Live<T>(List<T> list) where T : UnityEngine.Object
    {
        list.RemoveAll(item => item == null);
        return list;
    }

    // one patch per list, and nothing prunes on a tick: a destroyed portal or bush comes out as
    // a null entry, which every reader of a list like this already skips over.
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class PortalPatch { static void Postfix(TeleportWorld __instance) { Portals.Add(__instance); } }

    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipPatch { static void Postfix(Ship __instance) { Ships.Add(__instance); } }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerPatch { static void Postfix(Container __instance) { Containers.Add(__instance); } }

    [HarmonyPatch(typeof(Fireplace), "Start")]
    internal static class FirePatch { static void Postfix(Fireplace __instance) { Fires.Add(__instance); } }

    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class GravePatch { static void Postfix(TombStone __instance) { Graves.Add(__instance); } }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterPatch { static void Postfix(Smelter __instance) { Smelters.Add(__instance); } }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class FermenterPatch { static void Postfix(Fermenter __instance) { Fermenters.Add(__instance); } }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingPatch { static void Postfix(CookingStation __instance) { CookingStations.Add(__instance); } }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class PickablePatch { static void Postfix(Pickable __instance) { Pickables.Add(__instance); } }
}
