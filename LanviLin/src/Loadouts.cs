using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanviLin {
  // Four loadouts per character: save what you wear and hold with one key, equip it again with
  // another, from your own inventory only. Each item is remembered by its name, quality, variant
  // and world level.
  internal sealed class Loadouts {
    private const string Section = "Loadouts";
    private const string DataKey = "cybedex.lanvilin.loadout";
    private const int Count = 4;
    private static Loadouts _instance;

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<KeyboardShortcut>[] _equipKeys = new ConfigEntry<KeyboardShortcut>[Count];
    private readonly ConfigEntry<KeyboardShortcut>[] _saveKeys = new ConfigEntry<KeyboardShortcut>[Count];

    public Loadouts(ConfigFile cfg) {
      _instance = this;
      _enabled = cfg.Bind(Section, "Equipment Loadouts", true,
        "Save what you wear and hold as one of four loadouts per character and equip it again with one key, from your own inventory only.");
      for (int i = 0; i < Count; i++) {
        KeyCode num = KeyCode.Alpha1 + i;
        // Ctrl + N equips, Ctrl + Shift + N saves.
        _equipKeys[i] = cfg.Bind(Section, "Equip Loadout " + (i + 1) + " Key", new KeyboardShortcut(num, KeyCode.LeftControl),
          "Equips loadout " + (i + 1) + ": puts on its gear from your inventory and takes off what it does not hold. Empty = no key.");
        _saveKeys[i] = cfg.Bind(Section, "Save Loadout " + (i + 1) + " Key", new KeyboardShortcut(num, KeyCode.LeftControl, KeyCode.LeftShift),
          "Saves what you wear and hold now as loadout " + (i + 1) + ". Empty = no key.");
      }
    }

    public void Tick() {
      Player player = Player.m_localPlayer;
      if (!_enabled.Value || !ServerRules.Allows(Section) || player == null || player.IsDead() || Typing()) return;
      for (int i = 0; i < Count; i++) {
        if (KeyInput.Pressed(_saveKeys[i].Value)) { Save(player, i + 1); return; }
        if (KeyInput.Pressed(_equipKeys[i].Value)) { Equip(player, i + 1); return; } // Save's combination is a superset of Equip's
      }
    }

    // One of the loadout keys with this main key is held.
    private bool KeyHeld(KeyCode main) {
      return _enabled.Value && ServerRules.Allows(Section)
        && _equipKeys.Concat(_saveKeys).Any(key => key.Value.MainKey == main && KeyInput.Held(key.Value));
    }

    private static void Save(Player player, int n) {
      System.Collections.Generic.List<ItemDrop.ItemData> equipped = player.GetInventory().GetEquippedItems();
      if (equipped.Count == 0) { // nothing worn: the loadout is cleared
        player.m_customData.Remove(DataKey + n);
        player.Message(MessageHud.MessageType.Center, Lang.F("Loadouts.LoadoutCleared", "Loadout {0} cleared", n));
        return;
      }
      player.m_customData[DataKey + n] = string.Join(";", equipped.Select(Identity));
      player.Message(MessageHud.MessageType.Center, Lang.F("Loadouts.LoadoutSaved", "Loadout {0} saved", n));
    }

    private static void Equip(Player player, int n) {
      if (!player.m_customData.TryGetValue(DataKey + n, out string data) || data.Length == 0) {
        player.Message(MessageHud.MessageType.Center, Lang.F("Loadouts.LoadoutIsEmpty", "Loadout {0} is empty", n));
        return;
      }
      Inventory inventory = player.GetInventory();
      List<string> wanted = data.Split(';').Where(part => part.Length > 0).ToList();
      List<ItemDrop.ItemData> chosen = new List<ItemDrop.ItemData>();
      int missing = 0;
      foreach (string id in wanted) {
        // Worn ones first, then the least worn.
        ItemDrop.ItemData pick = inventory.GetAllItems()
          .Where(candidate => !chosen.Contains(candidate) && Identity(candidate) == id && candidate.IsEquipable())
          .OrderByDescending(candidate => candidate.m_equipped).ThenByDescending(candidate => candidate.m_durability).FirstOrDefault();
        if (pick == null) { missing++; continue; }
        chosen.Add(pick);
      }
      // What this loadout holds nothing of the same type for comes off; what it asks for goes on.
      System.Collections.Generic.HashSet<ItemDrop.ItemData.ItemType> types = new System.Collections.Generic.HashSet<ItemDrop.ItemData.ItemType>(chosen.Select(item => item.m_shared.m_itemType));
      foreach (ItemDrop.ItemData worn in inventory.GetEquippedItems().Where(item => !chosen.Contains(item) && !types.Contains(item.m_shared.m_itemType)).ToList())
        Toggle(player, worn);
      foreach (ItemDrop.ItemData wear in chosen.Where(item => !player.IsItemEquiped(item)))
        Toggle(player, wear);
      player.Message(MessageHud.MessageType.Center, missing == 0
        ? Lang.F("Loadouts.LoadoutEquipped", "Loadout {0} equipped", n)
        : Lang.F("Loadouts.LoadoutEquippedMissing", "Loadout {0} equipped, {1} not in your inventory", n, missing));
    }

    // An item with an equip action already queued is left alone, so the queued action is not undone.
    private static void Toggle(Player player, ItemDrop.ItemData item) {
      if (!player.IsEquipActionQueued(item)) player.ToggleEquipped(item);
    }

    // While a loadout key is held, its number key does not also use that bar slot.
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    internal static class HotbarPatch {
      private static bool Prefix(Player __instance, int index) {
        return __instance != Player.m_localPlayer || _instance == null || !_instance.KeyHeld(KeyCode.Alpha0 + index); // skip only while a loadout key is held
      }
    }

    private static string Identity(ItemDrop.ItemData item) {
      return item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_variant + "|" + item.m_worldLevel;
    }

    public static bool Typing() {
      if (Chat.instance != null && Chat.instance.HasFocus()) return true;
      if (Console.IsVisible() || TextInput.IsVisible()) return true;
      GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
      return selected != null && (selected.GetComponent("TMP_InputField") != null || selected.GetComponent("InputField") != null);
    }
  }
}
