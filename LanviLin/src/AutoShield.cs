/*
 * Equips a shield by itself when a one-handed weapon is taken up with the left hand empty, and
 * keeps an optional per-weapon shield pair in the weapon's custom data. The Humanoid.EquipItem
 * postfix marks a newly equipped one-handed weapon as _pending, and Tick later resolves it: a pair
 * (or the NoShield sentinel) goes to Paired, otherwise HandsWant, the pause window and Pick choose
 * a shield to toggle on. Shield equips not started here record the last shield and learn a pair
 * through Remember, and the ToggleEquipped prefix records a manual removal, starts the pause and
 * learns a no-shield pair. _ours and _queued mark the shield this code asked for, so its own equip
 * is not learned as a manual choice and a stale queued equip can be cancelled.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace LanviLin
{
    internal static class AutoShield
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<ShieldChoice> _choice;
        private static ConfigEntry<float> _pause;
        private static ConfigEntry<bool> _pairs;
        private static ConfigEntry<bool> _learn;
        private static ConfigEntry<KeyboardShortcut> _pairKey;
        private static ConfigEntry<bool> _swords;
        private static ConfigEntry<bool> _maces;
        private static ConfigEntry<bool> _axes;
        private static ConfigEntry<bool> _knives;
        private static ConfigEntry<bool> _spears;
        private static ConfigEntry<bool> _others;
        /// <summary>
        /// Custom-data key on the weapon whose value is either a shield Identity string or
        /// NoShield.
        /// </summary>
        private const string PairKey = "cybedex_shield_pair";
        /// <summary>
        /// Sentinel pair value meaning the weapon should have its left hand emptied; HandlePairKey,
        /// Remember and Tick also use it for unpaired weapons whose kind switch is off.
        /// </summary>
        private const string NoShield = "none";
        /// <summary>
        /// The local player the rest of the state belongs to; when it changes, Tick clears the
        /// per-player fields.
        /// </summary>
        private static Player _owner;
        /// <summary>
        /// Last shield equipped, by instance, plus its Identity so Pick can fall back to a copy of
        /// the same shield after the instance is gone.
        /// </summary>
        private static ItemDrop.ItemData _last;
        private static string _lastIdentity;
        /// <summary>
        /// One-handed weapon waiting for Tick to act on; set only by the EquipItem postfix.
        /// </summary>
        private static ItemDrop.ItemData _pending;
        /// <summary>
        /// Shield whose equip went into the action queue instead of happening at once, kept so Tick
        /// can cancel it.
        /// </summary>
        private static ItemDrop.ItemData _queued;
        /// <summary>
        /// Shield this code just toggled on; the EquipItem postfix clears it on arrival instead of
        /// treating it as a manual choice.
        /// </summary>
        private static ItemDrop.ItemData _ours;
        /// <summary>
        /// Copy of player.m_hiddenRightItem taken each Tick, compared in the EquipItem postfix so
        /// bringing back that hidden item does not count as taking a weapon up.
        /// </summary>
        private static ItemDrop.ItemData _hiddenRight;
        /// <summary>
        /// Negative infinity makes Time.time - _removedAt infinite, so the pause check never fires
        /// before any shield has been taken off.
        /// </summary>
        private static float _removedAt = float.NegativeInfinity;

        public static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Inventory", "Auto Shield", true,
                "When you equip a one-handed weapon with nothing in your left hand, a shield from your inventory is equipped with it.");
            _choice = cfg.Bind("Inventory", "Auto Shield Choice", ShieldChoice.LastUsed,
                "Which shield Auto Shield equips: Last Used (the one you last had equipped this session, else the best blocker), Best Block (highest block power at its quality), Best Parry (block power times parry bonus) or Least Slowdown (smallest movement penalty).");
            // Clamped to 0–120 seconds; 0 turns the pause off, since the difference is never below
            // zero.
            _pause = cfg.Bind("Inventory", "Auto Shield Pause Seconds", 10f,
                new ConfigDescription("After you take a shield off yourself, Auto Shield leaves your left hand empty for this many seconds.",
                    new AcceptableValueRange<float>(0f, 120f)));
            _pairs = cfg.Bind("Inventory", "Shield Pairs", true,
                "Each one-handed weapon can be paired with a shield, or with no shield: taking that weapon up brings its shield, swaps to it, or puts the shield away. A weapon without a pair follows the Shield With switches and Auto Shield Choice.");
            _learn = cfg.Bind("Inventory", "Learn Shield Pairs", true,
                "Putting a shield on or taking it off by hand while holding a one-handed weapon pairs that weapon with that shield, or with no shield. Off = pairs change only with Shield Pair Key.");
            _pairKey = cfg.Bind("Inventory", "Shield Pair Key", new KeyboardShortcut(UnityEngine.KeyCode.Home),
                "Pairs the one-handed weapon in your hand with the shield you wear, or with no shield when you wear none; pressed again on the same pair, it clears it.");
            _swords = cfg.Bind("Inventory", "Shield With Swords", true,
                "Unpaired swords get a shield from Auto Shield. Off = a sword puts the shield away.");
            _maces = cfg.Bind("Inventory", "Shield With Maces", true,
                "Unpaired maces and clubs get a shield from Auto Shield. Off = they put the shield away.");
            _axes = cfg.Bind("Inventory", "Shield With Axes", false,
                "Unpaired one-handed axes get a shield from Auto Shield. Off by default since axes are also the woodcutting tool; off = an axe puts the shield away.");
            _knives = cfg.Bind("Inventory", "Shield With Knives", true,
                "Unpaired knives get a shield from Auto Shield. Off = a knife puts the shield away.");
            _spears = cfg.Bind("Inventory", "Shield With Spears", true,
                "Unpaired spears get a shield from Auto Shield. Off = a spear puts the shield away.");
            _others = cfg.Bind("Inventory", "Shield With Other Weapons", true,
                "Unpaired one-handed weapons of any other kind (magic and modded weapons) get a shield from Auto Shield. Off = they put the shield away.");
        }

        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A new player, or none, resets the per-player fields, so a shield or pending weapon
            // from another character is never used.
            if (player != _owner)
            {
                _owner = player;
                _last = null;
                _lastIdentity = null;
                _pending = null;
                _queued = null;
                _removedAt = float.NegativeInfinity;
            }
            if (player == null)
            {
                return;
            }
            _hiddenRight = player.m_hiddenRightItem;
            // A queued shield equip is dropped once the hands no longer want one, for example when
            // the weapon was swapped or the left hand filled before the queue ran; clearing _ours
            // lets a later manual equip of that shield count as a manual choice.
            if (_queued != null && player.IsEquipActionQueued(_queued) && !HandsWant(player))
            {
                player.RemoveEquipAction(_queued);
                Log("cancelled the queued " + _queued.m_shared.m_name + ": the hands changed");
                _ours = null;
                _queued = null;
            }
            HandlePairKey(player);
            if (_pending == null)
            {
                return;
            }
            // Resolution order: an explicit pair wins; otherwise a kind whose Shield With switch
            // is on gets null (choose a shield), and one whose switch is off gets NoShield.
            // Example: an unpaired axe with Shield With Axes off resolves to NoShield, so a worn
            // shield is put away.
            string pair = Pair(_pending) ?? (KindWantsShield(_pending) ? null : NoShield);
            // These cases drop the pending weapon for good: feature off, the weapon no longer in
            // the right hand, a hidden left item, a shield equip already queued, or a left item
            // that is not a shield, or any left item at all when no pair applies.
            if (!ServerRules.On(_enabled, "AutoShield") ||
                player.GetRightItem() != _pending ||
                player.m_hiddenLeftItem != null ||
                ShieldQueued(player) ||
                player.GetLeftItem() != null && (pair == null || player.GetLeftItem().m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield))
            {
                _pending = null;
                return;
            }
            if (pair != null)
            {
                // While busy, _pending is kept and the same weapon is retried on the next Tick.
                if (player.IsDead() || player.InAttack() || player.InDodge() || player.IsSwimming() || player.InCutscene() || player.IsTeleporting() || player.IsSleeping() || player.IsAttached())
                {
                    return;
                }
                _pending = null;
                Paired(player, pair);
                return;
            }
            if (!HandsWant(player))
            {
                _pending = null;
                return;
            }
            // Example: a shield taken off at t=100 with a pause of 10 gives 5 < 10 at t=105, so
            // the weapon is dropped rather than retried.
            if (UnityEngine.Time.time - _removedAt < _pause.Value)
            {
                Log("skipped: a shield was taken off by hand moments ago");
                _pending = null;
                return;
            }
            if (player.IsDead() || player.InAttack() || player.InDodge() || player.IsSwimming() || player.InCutscene() || player.IsTeleporting() || player.IsSleeping() || player.IsAttached())
            {
                return;
            }
            // Cleared before Pick, so an inventory with no usable shield is not searched again
            // every tick.
            _pending = null;
            ItemDrop.ItemData shield = Pick(player);
            if (shield == null)
            {
                return;
            }
            // Set before ToggleEquipped so the EquipItem postfix, which may run inside that call,
            // recognises this shield as not chosen by hand.
            _ours = shield;
            player.ToggleEquipped(shield);
            // ToggleEquipped can queue the equip instead of doing it at once; only a queued one is
            // remembered for cancelling.
            _queued = player.IsEquipActionQueued(shield) ? shield : null;
            Log(string.Format("{0} q{1} {2} with {3} ({4})",
                shield.m_shared.m_name, shield.m_quality, _queued == null ? "equipped" : "queued",
                player.GetRightItem().m_shared.m_name, _choice.Value));
        }

        private static string Pair(ItemDrop.ItemData weapon)
        {
            string pair;
            // Pairing off hides every stored pair without deleting it, and an empty stored value
            // counts as no pair.
            return _pairs.Value && weapon.m_customData.TryGetValue(PairKey, out pair) && pair.Length > 0
                ? pair
                : null;
        }

        private static bool KindWantsShield(ItemDrop.ItemData weapon)
        {
            // Maps the weapon's skill type to its Shield With switch; any skill not listed, such
            // as magic, uses the Other Weapons switch.
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    return _swords.Value;
                case Skills.SkillType.Clubs:
                    return _maces.Value;
                case Skills.SkillType.Axes:
                    return _axes.Value;
                case Skills.SkillType.Knives:
                    return _knives.Value;
                case Skills.SkillType.Spears:
                    return _spears.Value;
                default:
                    return _others.Value;
            }
        }

        private static void HandlePairKey(Player player)
        {
            if (!_pairs.Value || InventoryFeatures.Typing() || !KeyInput.Down(_pairKey.Value) ||
                !ServerRules.On(_enabled, "AutoShield"))
            {
                return;
            }
            ItemDrop.ItemData weapon = player.GetRightItem();
            if (weapon == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                player.Message(MessageHud.MessageType.Center,
                    Lang.T("AutoShield.HoldAOneHandedWeapon", "Hold a one-handed weapon to pair it with a shield"));
                return;
            }
            ItemDrop.ItemData shield = player.GetLeftItem();
            // Any left item that is not a shield, or none at all, records NoShield. Example: a
            // sword with a quality-2 shield stores "name|2|variant"; pressing again with the same
            // shield clears the pair.
            string pair = shield != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                ? Identity(shield) : NoShield;
            string weaponName = Localization.instance.Localize(weapon.m_shared.m_name);
            string current;
            // Pressing on the pair already stored removes it, so the key toggles; any other value
            // is overwritten.
            if (weapon.m_customData.TryGetValue(PairKey, out current) && current == pair)
            {
                weapon.m_customData.Remove(PairKey);
                player.Message(MessageHud.MessageType.TopLeft,
                    Lang.F("AutoShield.UnpairedItFollowsTheShield", "{0} unpaired: it follows the Shield With settings", weaponName));
                Log(weapon.m_shared.m_name + " unpaired by key");
                return;
            }
            weapon.m_customData[PairKey] = pair;
            player.Message(MessageHud.MessageType.TopLeft,
                pair == NoShield
                    ? Lang.F("AutoShield.PairedWithNoShield", "{0} paired with no shield", weaponName)
                    : Lang.F("AutoShield.PairedWith", "{0} paired with {1}", weaponName, Localization.instance.Localize(shield.m_shared.m_name)));
            Log(weapon.m_shared.m_name + " paired with " + (pair == NoShield ? "no shield" : pair) + " by key");
        }

        private static void Paired(Player player, string pair)
        {
            // Tick has already ensured the left hand is empty or holds a shield.
            ItemDrop.ItemData shield = player.GetLeftItem();
            string weaponName = player.GetRightItem().m_shared.m_name;
            if (pair == NoShield)
            {
                if (shield != null)
                {
                    player.UnequipItem(shield, true);
                    Log(shield.m_shared.m_name + " put away: " + weaponName + " is paired with no shield");
                }
                return;
            }
            // Already wearing a shield of the paired name, quality and variant: nothing to do.
            if (shield != null && Identity(shield) == pair)
            {
                return;
            }
            // Matching is by Identity, so any copy works and the most durable copy is taken; a
            // shield upgraded to another quality no longer matches its pair.
            ItemDrop.ItemData paired = player.GetInventory().GetAllItems()
                .Where(item => Usable(item) && Identity(item) == pair)
                .OrderByDescending(item => item.m_durability).FirstOrDefault();
            if (paired == null)
            {
                // With no copy of the paired shield, an empty left hand falls back to Pick, while
                // a shield already worn is kept.
                paired = shield == null ? Pick(player) : null;
                if (paired == null)
                {
                    return;
                }
            }
            _ours = paired;
            // Toggling a shield on while another is worn replaces it in the left hand.
            player.ToggleEquipped(paired);
            _queued = player.IsEquipActionQueued(paired) ? paired : null;
            Log(string.Format("{0} q{1} {2} with {3} (pair {4})",
                paired.m_shared.m_name, paired.m_quality, _queued == null ? "equipped" : "queued", weaponName,
                pair));
        }

        private static void Remember(Player player, string pair)
        {
            ItemDrop.ItemData weapon = player.GetRightItem();
            // Learning needs both Shield Pairs and Learn Shield Pairs on and a one-handed weapon
            // in the right hand; a bare hand or a two-handed weapon learns nothing.
            if (!_pairs.Value || !_learn.Value || weapon == null ||
                weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                return;
            }
            string current;
            // Writes and logs only when the stored value changes.
            if (!weapon.m_customData.TryGetValue(PairKey, out current) || current != pair)
            {
                weapon.m_customData[PairKey] = pair;
                Log(weapon.m_shared.m_name + " paired with " + (pair == NoShield ? "no shield" : pair));
            }
        }

        private static bool HandsWant(Player player)
        {
            ItemDrop.ItemData weapon = player.GetRightItem();
            // A shield is wanted only for a one-handed weapon with the left hand neither filled
            // nor holding a hidden item.
            return weapon != null &&
                weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
                player.GetLeftItem() == null &&
                player.m_hiddenLeftItem == null;
        }

        private static bool ShieldQueued(Player player)
        {
            // Any queued shield equip counts, including one the player started, so a second shield
            // is never queued on top of it.
            return player.m_actionQueue.Any(action =>
                action.m_type == Player.MinorActionData.ActionType.Equip &&
                action.m_item != null &&
                action.m_item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
        }

        private static ItemDrop.ItemData Pick(Player player)
        {
            // An empty candidate list returns null, so the First() calls below always have an
            // item.
            List<ItemDrop.ItemData> candidates = player.GetInventory().GetAllItems().Where(Usable).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }
            switch (_choice.Value)
            {
                case ShieldChoice.LastUsed:
                    // Last Used prefers the exact last shield, then a same-Identity copy with the
                    // most durability, then the best blocker; with no shield recorded,
                    // _lastIdentity is null and matches nothing.
                    if (_last != null && candidates.Contains(_last))
                    {
                        return _last;
                    }
                    ItemDrop.ItemData sameKind = candidates.Where(item => Identity(item) == _lastIdentity)
                        .OrderByDescending(item => item.m_durability).FirstOrDefault();
                    return sameKind != null
                        ? sameKind
                        : candidates.OrderByDescending(Block).ThenByDescending(item => item.m_durability).First();
                case ShieldChoice.BestParry:
                    // Example: block 40 with bonus 1.5 scores 60 and beats block 50 with bonus 1.0
                    // at 50; ties go to higher block.
                    return candidates.OrderByDescending(item => Block(item) * item.m_shared.m_timedBlockBonus).ThenByDescending(Block).First();
                case ShieldChoice.LeastSlowdown:
                    // Descending order puts the largest modifier first, so with negative penalties
                    // -0.05 comes before -0.10.
                    return candidates.OrderByDescending(item => item.m_shared.m_movementModifier).ThenByDescending(Block).First();
                default:
                    // Best Block, and any other value, sorts by block power, then durability.
                    return candidates.OrderByDescending(Block).ThenByDescending(item => item.m_durability).First();
            }
        }

        private static bool Usable(ItemDrop.ItemData item)
        {
            // A shield must be equipable, have durability left when it uses durability, and belong
            // to no DLC or to one the DLC manager reports as installed.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                item.IsEquipable() &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f) &&
                (item.m_shared.m_dlc.Length == 0 || DLCMan.instance != null && DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc));
        }

        private static float Block(ItemDrop.ItemData item)
        {
            // Block power at the item's own quality, so upgraded shields rank higher.
            return item.GetBaseBlockPower(item.m_quality);
        }

        private static string Identity(ItemDrop.ItemData item)
        {
            // Name, quality and variant joined with '|'; two copies that agree on all three share
            // one identity, so pairs follow the kind, not the instance.
            return string.Format("{0}|{1}|{2}", item.m_shared.m_name, item.m_quality, item.m_variant);
        }

        private static void Log(string message)
        {
            if (DebugLog.On)
            {
                DebugLog.Write("auto shield", message);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        internal static class EquipPatch
        {
            /// <summary>
            /// Runs after Humanoid.EquipItem; only successful equips by the local player matter.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || item == null)
                {
                    return;
                }
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Shield:
                        _last = item;
                        _lastIdentity = Identity(item);
                        // The shield Tick or Paired asked for only clears the marker; any other
                        // shield is a manual choice and is learned as the held weapon's pair.
                        if (item == _ours)
                        {
                            _ours = null;
                        }
                        else if (ServerRules.On(_enabled, "AutoShield"))
                        {
                            Remember(Player.m_localPlayer, Identity(item));
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                        // Only equips made with equip effects become pending, and bringing back
                        // the hidden right item is excluded.
                        if (triggerEquipEffects && item != _hiddenRight && ServerRules.On(_enabled, "AutoShield"))
                        {
                            _pending = item;
                        }
                        break;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        internal static class TogglePatch
        {
            /// <summary>
            /// Runs before ToggleEquipped; only a shield already worn, outside an attack, is being
            /// taken off by hand.
            /// </summary>
            private static void Prefix(Player __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer || item == null ||
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ||
                    !__instance.IsItemEquiped(item) || __instance.InAttack())
                {
                    return;
                }
                // Starts the pause window and drops any pending weapon, so the removed shield is
                // not put straight back.
                _removedAt = UnityEngine.Time.time;
                _pending = null;
                Log(item.m_shared.m_name + " taken off by hand");
                if (ServerRules.On(_enabled, "AutoShield"))
                {
                    // Learns "no shield" for the held one-handed weapon when learning is on.
                    Remember(__instance, NoShield);
                }
            }
        }
    }

    // Which shield Auto Shield equips.
    internal enum ShieldChoice
    {
        LastUsed,
        /// <summary>
        /// Pick handles this value in its default branch.
        /// </summary>
        BestBlock,
        BestParry,
        LeastSlowdown,
    }
}
