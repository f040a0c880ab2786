/*
 * Lets the local player toggle a free-flying camera with a key while in place mode. Tick starts or
 * stops it, and Start saves the view angles, health and placement reach in static fields that Stop
 * and the patches use. While the camera is active, the camera patch replaces the game's camera
 * update with its own flight, which is held within a sphere around the character's eye. The
 * controls patch zeroes the character's own movement input, so the same keys move only the camera.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// A free camera while building. It flies on the move and look keys within a set range of your
/// character, and while it is on and you are building, the piece you are placing goes where the
/// camera aims.
/// </summary>
internal static class BuildCamera
{
    private const string Section = "Building";

    /// <summary>
    /// These are assigned in Bind, which must run before Tick or the patches read them.
    /// </summary>
    private static ConfigEntry<bool> _on = null!;
    private static ConfigEntry<KeyboardShortcut> _key = null!;
    private static ConfigEntry<float> _range = null!;
    private static ConfigEntry<float> _speed = null!;

    private static bool _active;
    private static float _yaw;
    private static float _pitch;
    /// <summary>
    /// This is the health when the camera started; Tick stops the camera once health falls more
    /// than 0.01 below it, so taking damage ends it.
    /// </summary>
    private static float _health;

    internal static bool Active => _active;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind(Section, "Build Camera", true,
            "Build Camera Key lets the camera fly free around your build while a building tool "
            + "is in hand; placing works from where it looks.");
        _key = cfg.Bind(Section, "Build Camera Key", new KeyboardShortcut(KeyCode.O),
            "Starts and stops the build camera while Build Camera is on and a hammer, hoe or "
            + "cultivator is in hand.");
        _range = cfg.Bind(Section, "Build Camera Range", 30f,
            new ConfigDescription("How far from your character, in meters, the build camera may "
                + "fly, and so how far away you can place pieces with it.",
                new AcceptableValueRange<float>(8f, 60f)));
        _speed = cfg.Bind(Section, "Build Camera Speed", 8f,
            new ConfigDescription("How fast the build camera flies, meters per second; hold Run for "
                + "three times as fast.",
                new AcceptableValueRange<float>(1f, 30f)));
    }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        // These stop conditions are checked before the key on every Tick, so dying, leaving place
        // mode, switching the option off or a server refusal ends the camera without a key press.
        if (_active && (player == null || player.IsDead() || !player.InPlaceMode()
            || player.GetHealth() < _health - 0.01f || !_on.Value || !ServerRules.Allows("BuildCamera")))
        {
            Stop(player);
            return;
        }

        // Past this point, a key press toggles the camera, but it is ignored while the player is
        // typing.
        if (player == null || !_on.Value || InventoryFeatures.Typing() || !KeyInput.Down(_key.Value)
            || !ServerRules.Allows("BuildCamera"))
        {
            return;
        }

        if (_active)
        {
            Stop(player);
            return;
        }

        if (player.InPlaceMode() && GameCamera.instance != null)
        {
            Start(player);
        }
    }

    private static void Start(Player player)
    {
        // The view keeps its direction; the free camera begins from where you were looking.
        var look = GameCamera.instance.transform.rotation.eulerAngles;
        _yaw = look.y;
        // Euler x comes in 0..360, so a slight upward look of 350 becomes -10, keeping the pitch
        // within the -89..89 clamp.
        _pitch = look.x > 180f ? look.x - 360f : look.x;
        _health = player.GetHealth();

        _savedReach = player.m_maxPlaceDistance;
        // With a range of 30 and a reach of 8, the reach becomes 40; a reach already larger is
        // left as it is.
        player.m_maxPlaceDistance = Mathf.Max(_savedReach, _range.Value + 10f);

        _active = true;
        player.Message(MessageHud.MessageType.TopLeft, Lang.T("BuildCamera.BuildCameraOn", "Build camera on"), 0, null);
        Log("on");
    }

    private static void Stop(Player? player)
    {
        _active = false;
        // A saved reach of -1 means nothing was saved. Resetting it after the restore keeps a
        // second Stop from writing a stale value back, and a null player clears it without
        // restoring.
        if (player != null && _savedReach >= 0f)
        {
            player.m_maxPlaceDistance = _savedReach;
        }

        _savedReach = -1f;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("BuildCamera.BuildCameraOff", "Build camera off"), 0, null);
        }

        Log("off");
    }

    private static void Log(string what)
    {
        if (DebugLog.On)
        {
            DebugLog.Write("build camera", what);
        }
    }

    /// <summary>
    /// The value -1 means no reach is saved; Start sets it and Stop puts it back.
    /// </summary>
    private static float _savedReach = -1f;

    /// <summary>While the build camera is up, it drives the view in place of the game's own
    /// camera update.</summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
    internal static class CameraPatch
    {
        private static bool Prefix(GameCamera __instance, float dt)
        {
            var player = Player.m_localPlayer;
            if (!_active || player == null)
            {
                // Returning true lets the game's own camera update run as usual.
                return true;
            }

            var noMenu = !Hud.IsPieceSelectionVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible()
                && !Minimap.IsOpen() && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

            var transform = __instance.transform;
            // While a menu, the map, the console or chat is open, the camera holds still, but the
            // game's update is still skipped.
            if (noMenu)
            {
                var look = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
                _yaw += look.x;
                _pitch = Mathf.Clamp(_pitch - look.y, -89f, 89f);

                var move = Vector3.zero;
                if (ZInput.GetButton("Forward"))
                {
                    move += Vector3.forward;
                }

                if (ZInput.GetButton("Backward"))
                {
                    move -= Vector3.forward;
                }

                if (ZInput.GetButton("Right"))
                {
                    move += Vector3.right;
                }

                if (ZInput.GetButton("Left"))
                {
                    move -= Vector3.right;
                }

                // The move keys act along the full facing, pitch included, so Forward flies where
                // the camera looks, while Jump and Crouch move straight up and down in world
                // space.
                var facing = Quaternion.Euler(_pitch, _yaw, 0f);
                var vertical = Vector3.zero;
                if (ZInput.GetButton("Jump"))
                {
                    vertical += Vector3.up;
                }

                if (ZInput.GetButton("Crouch"))
                {
                    vertical -= Vector3.up;
                }

                var speed = _speed.Value * (ZInput.GetButton("Run") ? 3f : 1f);
                // Clamping the combined direction to length 1 keeps diagonal flight at the same
                // speed; a speed of 8 becomes 24 m/s with Run held.
                var position = transform.position
                    + Vector3.ClampMagnitude(facing * move + vertical, 1f) * speed * dt;

                // The leash holds the camera within the range of you.
                var anchor = player.m_eye.position;
                if (Vector3.Distance(position, anchor) > _range.Value)
                {
                    // A step that ends too far out is pulled back onto the sphere along the same
                    // direction, so with a range of 30 a point 35 m away lands at 30 m.
                    position = anchor + (position - anchor).normalized * _range.Value;
                }

                transform.position = position;
                transform.rotation = facing;
            }

            // Because the game's update is skipped, the field of view of both cameras is set here
            // from m_fov on every frame.
            __instance.m_camera.fieldOfView = __instance.m_fov;
            __instance.m_skyCamera.fieldOfView = __instance.m_fov;
            // Returning false skips the original camera update.
            return false;
        }
    }

    /// <summary>While the build camera is up, the local character is not driven by the move
    /// keys.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class ControlsPatch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch,
            ref bool run, ref bool autoRun, ref bool dodge)
        {
            // The input of other players is left untouched, and so is the local player's when the
            // camera is off.
            if (!BuildCamera._active || __instance != Player.m_localPlayer)
            {
                return;
            }

            movedir = Vector3.zero;
            jump = crouch = run = autoRun = dodge = false;
        }
    }
}
