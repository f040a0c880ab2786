/*
 * Starts the whole mod and drives it each frame. Awake builds the shared settings, the server
 * directory and the unlock first, then every feature in groups, later ones taking earlier ones as
 * arguments, and applies all Harmony patch classes last, once every feature exists. Update ticks
 * the features in a fixed order, passing one Time.time reading to those that take a time.
 * LateUpdate and a willRenderCanvases handler run the few steps that must follow SeneaL UI's own
 * work. OnDestroy unhooks the handler, shuts down the parts that hold hooks, restores overrides
 * and removes this mod's patches. Features that may be absent live in fields that can stay null,
 * and are only called through ?. or a null check.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// The mod's start: BepInEx loads it after SeneaL UI, and it creates every part in the order
/// their dependencies need, applies the patches and ticks the parts each frame.
/// </summary>
[BepInPlugin(Guid, Name, PluginVersion)]
[BepInDependency("seneaL.valheim.ui")]
[BepInDependency(MultiCraftCompat.MultiCraftGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(MultiCraftCompat.BridgeGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(KeyBindManagerGuard.KeyBindManagerGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(RadarAlerts.RadarGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(DadsSkillsCompat.DadsSkillsGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(BadgersShadingCompat.BadgersShadingGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SmartCraftChests.SmartCraftGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(SmartCraftChests.BridgeGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(DadsFppCompat.DadsFppGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(TerrainToolsCosts.TerrainToolsGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(InputTweaksCompat.InputTweaksGuid, BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony id: UnpatchAll(Guid) in OnDestroy removes only patches made under this id.
    /// </summary>
    public const string Guid = "cybedex.valheim.lanvilin";
    public const string Name = "SeneaL UI Unlocker";
    private const string PluginVersion = "1.1.0";

    /// <summary>
    /// A static copy of the constant that other code can read; it is also written into the load
    /// message at the end of Awake.
    /// </summary>
    public static string Version = PluginVersion;

    /// <summary>The unlock, or null on a SeneaL UI build without the policy it drives.</summary>
    public static PolicyUnlock Unlock;

    /// <summary>
    /// Created in Awake before the compat parts that patch by hand, so those receive it before the
    /// bulk patch loop runs.
    /// </summary>
    private Harmony _harmony;
    private Settings _settings;
    private ServerDirectory _servers;
    private UpdateNotice _notice;
    private MainMenuModSettings _mainMenu;
    private LayoutSettingsHider _layoutHider;
    private CraftingPlacement _craftingPlacement;
    private InterfacePerPlace _interfaces;
    /// <summary>
    /// Interface-typed fields are filled by Create or Resolve factories. Fields called below
    /// through ?. stay null when their feature is unavailable or its creation threw.
    /// </summary>
    private IGrowCorners _grow;
    private SeneaLKeys _keys;
    private WorldPreviews _previews;
    private PreviewWatermark _watermark;
    private IPinChips _pinChips;
    private PinLookedAt _pinLookedAt;
    private AutoPins _autoPins;
    private LivePins _livePins;
    private IMapSearch _mapSearch;
    private IMapPinExtras _mapPinExtras;
    private IMapRanges _mapRanges;
    private DepletedOrePins _depletedOres;
    private RadarAlerts _radar;
    private StationAutoRepair _stationRepair;
    private DeathPinCleanup _deathPins;
    private BedAndHotbar _bedAndHotbar;
    private RecipePinsPerCharacter _recipePins;
    private TameTracker _tames;
    private Party _party;
    private PartyHud _partyHud;
    private PartyMap _partyMap;
    private PartyShare _partyShare;
    private ChatExtras _chatExtras;
    private ChatPlus _chatPlus;
    private ITrackerHud _trackerHud;
    private IFoodPanel _foodPanel;
    private StatusCards _statusCards;
    private ICompareCards _compareCards;
    private CombatHud _combatHud;
    private Reminders _reminders;
    private InventoryFeatures _inventory;
    private SlotLock _slotLock;
    private Loadouts _loadouts;
    private ICosmeticsPanel _cosmeticsPanel;
    private SplitWheel _splitWheel;
    private IStashButton _stashButton;
    private FindInChests _findInChests;
    private SmartCraftChests _smartCraft;
    private LowDurabilityTint _lowDurability;
    private AutoDoors _doors;
    private FuelHelper _fuel;
    private ProductionAlerts _production;
    private TerrainToolsCosts _terrainCosts;
    private TerrainToolsRoom _terrainRoom;
    private RecipeLookup _recipeLookup;
    private IEditorBridge _editor;
    private IBuiltInPreset _preset;
    private ISettingsPage _page;

    private void Awake()
    {
        // Set before anything else is built, so any part that logs through Lang during
        // construction has a logger.
        Lang.Log = Logger;
        DebugLog.Start(Config, Logger);
        // Settings comes first because ServerDirectory, PolicyUnlock, the backup, the layout hider
        // and others read its entries.
        _settings = new Settings(Config);
        ServerRules.Bind(Config, Logger);
        _servers = new ServerDirectory(Config, _settings, Logger);
        // Resolved before the backup, GrowCorners, SeneaLKeys and SmartCraftChests, which all take
        // or subscribe to it. It may be null, so each use is guarded.
        Unlock = PolicyUnlock.Resolve(Logger, _settings, _servers);
        _harmony = new Harmony(Guid);
        // Kept until the patch loop at the end, where false keeps MultiCraftCompat's nested patch
        // classes from being applied.
        bool multiCraft = MultiCraftCompat.Resolve(Config, Logger);
        if (MultiSelectKey.Available)
        {
            MultiSelectKey.Bind(Config, Logger);
        }

        // Safety, update notice.
        var backup = new CharacterBackup(Config, _settings.BackUpCharacter, Logger);
        // With no unlock there is no Granted event, so the backup simply never hears of one.
        if (Unlock != null)
        {
            Unlock.Granted += backup.Unlocked;
        }
        DroppedItemPing.Bind(_settings.PingDroppedItems);
        _notice = new UpdateNotice(Config, Logger);
        // The check runs as a coroutine on this plugin, while Update calls _notice.Tick(now) every
        // frame.
        StartCoroutine(_notice.Check());

        // SeneaL UI glue.
        _mainMenu = MainMenuModSettings.Resolve(Logger);
        _layoutHider = new LayoutSettingsHider(_settings.HideLayoutSettings);
        LayoutArea.Bind(Config);
        if (KeyHintsWithInventory.Available)
        {
            KeyHintsWithInventory.Bind(Config);
        }
        KeyBindManagerGuard.Resolve(Config, _harmony, Logger);
        ResolutionScale.Bind(Config);
        RichText.Bind(Config);
        Accessibility.Bind(Config);
        ElementLook.Bind(Config);
        // A failed patch only turns this one feature off. Uncaught, the exception would end Awake
        // here and leave every later feature unbuilt.
        try
        {
            HoverSettle.Patch(_harmony);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Hover settle is off: " + e.GetBaseException().Message);
        }
        _craftingPlacement = new CraftingPlacement(Config, _settings.MergeCraftingElements);
        if (InterfacePerPlace.Available)
        {
            _interfaces = new InterfacePerPlace(Config, Logger);
        }
        // GrowCorners' constructor joins Unlock.Granted unguarded.
        if (Unlock != null)
        {
            // The Unlock check alone is not enough: a throw inside Create is also caught, leaving
            // _grow null so Update and OnDestroy skip it.
            try
            {
                _grow = GrowCorners.Create(Config, Logger, Unlock);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Grow corners are off: " + e.GetBaseException().Message);
            }
        }
        // Receives Unlock even when it is null.
        _keys = SeneaLKeys.Resolve(Config, Logger, Unlock);

        // Previews.
        AreaPreview.Bind(Config);
        _previews = new WorldPreviews(Config);
        _watermark = new PreviewWatermark(Config);

        // Map, pins, radar.
        PinKinds.Bind(Config);
        _pinChips = PinChips.Create();
        _pinLookedAt = new PinLookedAt(Config);
        _autoPins = new AutoPins(Config, Logger);
        _livePins = new LivePins(Config);
        // MapSearch before MapPinExtras: both set pin alpha on Canvas.willRenderCanvases, in creation order.
        _mapSearch = MapSearch.Create(Config);
        _mapPinExtras = MapPinExtras.Create(Config);
        _mapRanges = MapRanges.Create(Config);
        _depletedOres = new DepletedOrePins(Config);
        DroppedItemMarkers.Bind(Config);
        SignPins.Bind(Config);
        Cartography.Bind(Config);
        _radar = RadarAlerts.Resolve(Config, Logger);
        _stationRepair = new StationAutoRepair(Config, Logger);
        _deathPins = new DeathPinCleanup(Config, Logger);
        _bedAndHotbar = new BedAndHotbar(Config);
        if (RecipePinsPerCharacter.Available)
        {
            _recipePins = new RecipePinsPerCharacter(Config);
        }
        _tames = new TameTracker(Config);

        // Party and chat.
        _party = new Party(Config, Logger);
        _partyHud = new PartyHud(Config, _party);
        // PartyHud, PartyMap, PartyShare and ChatPlus all hold this one Party instance, so it must
        // exist before any of them.
        _partyMap = new PartyMap(Config, _party);
        _partyShare = new PartyShare(Config, _party);
        ChatBubbles.Bind(Config);
        _chatExtras = new ChatExtras(Config);
        ChatFilters.Bind(Config);
        _chatPlus = new ChatPlus(Config, _party);

        // Tracker, food, cards, combat HUD, reminders.
        Tracker.Bind(Config);
        _trackerHud = TrackerHud.Create();
        ShelterComfort.Bind(Config);
        SkillProgress.Bind(Config);
        FoodPlanner.Bind(Config);
        _foodPanel = FoodPanel.Create(Config);
        Progress.Bind(Config);
        DeathReport.Bind(Config);
        DadsSkillsCompat.Resolve(Config, Logger);
        _statusCards = new StatusCards(Config);
        ItemCompare.Bind(Config);
        _compareCards = CompareCards.Create();
        _combatHud = new CombatHud(Config);
        _reminders = new Reminders(Config);

        // Inventory, chests, vehicles.
        _inventory = new InventoryFeatures(Config, Logger);
        if (SlotLock.Available)
        {
            _slotLock = new SlotLock(Config);
        }
        _loadouts = new Loadouts(Config);
        AutoShield.Bind(Config);
        Cosmetics.Bind(Config);
        _cosmeticsPanel = CosmeticsPanel.Create(Config);
        TrashRecycle.Bind(Config);
        AutoPickupIgnore.Bind(Config);
        _splitWheel = new SplitWheel(Config);
        _stashButton = StashButton.Create(Config);
        CycleChests.Bind(Config);
        BadgersShadingCompat.Resolve(Config, _harmony, Logger);
        ChestNames.Bind(Config);
        VehicleNames.Bind(Config);
        _findInChests = new FindInChests(Config);
        _smartCraft = SmartCraftChests.Resolve(Config, Logger, Unlock);
        // After Reminders, which binds the Low Durability Percent this reads once.
        _lowDurability = new LowDurabilityTint(Config);
        RepairNearby.Bind(Config);

        // Building, doors, tools, portals, other mods.
        BuildCamera.Bind(Config);
        DadsFppCompat.Resolve(Config, _harmony, Logger);
        BuildRestrictions.Bind(Config);
        if (BuildSections.Available)
        {
            BuildSections.Bind(Config);
        }
        UndoRemove.Bind(Config);
        _doors = new AutoDoors(Config);
        ToolSwap.Bind(Config);
        _fuel = new FuelHelper(Config);
        _production = new ProductionAlerts(Config);
        TameInfo.Bind(Config);
        RenameLinkedPortals.Bind(Config);
        PortalRules.Bind(Config);
        _terrainCosts = TerrainToolsCosts.Resolve(Config, Logger);
        _terrainRoom = TerrainToolsRoom.Resolve(Config);
        _recipeLookup = new RecipeLookup(Config);
        InputTweaksCompat.Resolve(Config, Logger);
        // The world guard does not look for Input Tweaks itself.
        if (Chainloader.PluginInfos.ContainsKey(InputTweaksCompat.InputTweaksGuid))
        {
            InputTweaksWorldGuard.Resolve(Config, _harmony, Logger);
        }
        // A static event, which is why OnDestroy removes the handler. Otherwise it would keep
        // calling into this plugin after it is destroyed.
        Canvas.willRenderCanvases += BeforeRender;

        // The sibling's HUD editor parts; after LayoutArea, ElementLook, CraftingPlacement and GrowCorners, which they use.
        if (WindowAdditions.Available)
        {
            // Created by name and then cast. A wrong type throws InvalidCastException, which lands
            // in the same catch and leaves the field null.
            try
            {
                _editor = (IEditorBridge)WindowAdditions.Create("EditorAdditions", Config, Logger);
            }
            catch (Exception e)
            {
                Logger.LogWarning("HUD editor additions are off: " + e.GetBaseException().Message);
            }
            try
            {
                _preset = (IBuiltInPreset)WindowAdditions.Create("BuiltInPreset", Config, Logger);
            }
            catch (Exception e)
            {
                Logger.LogWarning("The SeneaL UI Unlocker interface preset is off: " + e.GetBaseException().Message);
            }
        }
        else
        {
            // Only logged: _editor and _preset stay null, and every call on them uses ?..
            Logger.LogInfo("HUD editor additions are off: " + WindowAdditions.Missing);
        }

        _page = SettingsPage.Create(Config, Logger);
        // Runs as a coroutine; OnDestroy undoes its changes through ModOverrides.Restore.
        StartCoroutine(ModOverrides.ApplyAfterStart(Config, Logger));
        RetiredSettings.Drop(Config);
        DebugLog.Settings(Config);

        // Every patch class of the mod, but MultiCraft's only when MultiCraft is there to follow. Harmony would
        // take any other class's method named Prepare for its own callback, so only patch classes go to it.
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            // IsDefined with inherit false matches only classes that carry a Harmony attribute
            // themselves. A patch class nested in MultiCraftCompat passes only when multiCraft is
            // true; patch classes nested anywhere else always pass.
            if (type.IsDefined(typeof(HarmonyAttribute), false) && (multiCraft || type.DeclaringType != typeof(MultiCraftCompat)))
            {
                // Each class is processed on its own, so its patches are applied one class at a
                // time.
                _harmony.CreateClassProcessor(type).Patch();
            }
        }
        // Runs after the loop, once every patch is in place.
        DebugLog.TraceAll();
        Logger.LogInfo(Name + " " + Version + " loaded.");
    }

    /// <summary>
    /// now is read once, so every timed feature sees the same scaled time this frame.
    /// </summary>
    private void Update()
    {
        float now = Time.time;
        _servers.Tick();
        Unlock?.Tick();
        DebugLog.Tick(Unlock);
        SeneaLHud.Tick();
        MultiSelectKey.Tick();
        KeyHintsWithInventory.Tick();
        LayoutArea.Tick();
        _layoutHider.Tick();
        // _mainMenu is null when Resolve found nothing to attach to.
        if (_mainMenu != null)
        {
            if (_settings.MainMenuModSettings.Value)
            {
                _mainMenu.Tick();
            }
            // Unlike Tick, TickButton runs every frame and is told false when either setting is
            // off, rather than being skipped.
            _mainMenu.TickButton(_settings.MainMenuModSettings.Value && _settings.MainMenuModSettingsButton.Value);
        }
        _page.Tick();
        _notice.Tick(now);
        DroppedItemPing.Tick();
        _grow?.Tick();
        _keys?.Tick();
        _smartCraft?.Tick();
        _craftingPlacement.Tick();
        _interfaces?.Tick();
        _editor?.Tick();
        _preset?.Tick();
        ResolutionScale.Tick();

        AreaPreview.Tick();
        _previews.Tick();
        _watermark.Tick(now);

        PinKinds.Tick();
        _pinChips.Tick();
        _pinLookedAt.Tick();
        _autoPins.Tick(now);
        _livePins.Tick(now);
        _mapSearch.Tick();
        _mapPinExtras.Tick();
        _mapRanges.Tick();
        _depletedOres.Tick(now);
        DroppedItemMarkers.Tick();
        SignPins.Tick();
        _radar?.Tick(now);
        _stationRepair.Tick();
        _deathPins.Tick(now);
        _bedAndHotbar.Tick(now);
        _recipePins?.Tick();
        _tames.Tick(now);

        // Party ticks ahead of the parts built on it, so anything its Tick changes is already
        // there when the HUD, map, share and chat parts run this frame.
        _party.Tick(now);
        _partyHud.Tick();
        _partyMap.Tick();
        _partyShare.Tick();
        ChatBubbles.Tick();
        _chatExtras.Tick();
        ChatFilters.Tick(now);
        _chatPlus.Tick();

        _trackerHud.Tick();
        ShelterComfort.Tick(now);
        SkillProgress.Tick(now);
        _foodPanel.Tick();
        Progress.Tick();
        DeathReport.Tick();
        _statusCards.Tick(now);
        _compareCards.Tick();
        _combatHud.Tick();
        _reminders.Tick(now);

        _inventory.Tick();
        _slotLock?.Tick();
        _loadouts.Tick();
        AutoShield.Tick();
        _cosmeticsPanel.Tick();
        _splitWheel.Tick();
        _stashButton.Tick();
        CycleChests.Tick();
        ChestNames.Tick();
        VehicleNames.Tick();
        _findInChests.Tick(now);
        _lowDurability.Tick();
        RepairNearby.Tick();

        BuildCamera.Tick();
        UndoRemove.Tick();
        _doors.Tick(now);
        _fuel.Tick(now);
        _production.Tick(now);
        TameInfo.Tick();
        RenameLinkedPortals.Tick();
        PortalRules.Tick(now);
        _terrainRoom?.Tick();
        _recipeLookup.Tick();

        // After the features that show cards this frame.
        ThemedCard.TickAll();
        // Runs after ThemedCard.TickAll, at the very end of the frame's ticks.
        ElementLook.Tick();
    }

    // Re-applied after SeneaL UI's own update.
    private void LateUpdate()
    {
        // Runs after every Update, so the editor's changes go on after SeneaL UI's own update this
        // frame.
        _editor?.LateTick();
    }

    // After SeneaL UI and Radar have laid out their panels and dots, before the canvases render.
    private void BeforeRender()
    {
        // Radar runs before the terrain cost display. Both may be null when their mods are absent.
        _radar?.BeforeRender();
        _terrainCosts?.BeforeRender();
    }

    private void OnDestroy()
    {
        // The handler is removed first, so no render callback reaches parts that are shutting
        // down.
        Canvas.willRenderCanvases -= BeforeRender;
        _grow?.Shutdown();
        _keys?.Shutdown();
        _smartCraft?.Shutdown();
        ModOverrides.Restore();
        // ?. because an exception early in Awake may have left _harmony unset.
        _harmony?.UnpatchAll(Guid);
    }
}
