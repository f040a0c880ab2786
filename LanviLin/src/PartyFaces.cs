using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// A face picture, taken in the game itself.
    ///
    /// When a member comes near, a camera is pointed at their face, the shot is
    /// kept, and it is shown after that. Kept under the game's own config folder,
    /// so it survives a restart.
    ///
    /// The picture is taken again once the configured number of minutes has
    /// passed, so a new look or haircut shows.
    /// </summary>
    internal static class PartyFaces
    {
        /// <summary>How large the kept picture is, in pixels across.</summary>
        private const int Resolution = 128;

        private static ConfigEntry<float> _reach;
        private static ConfigEntry<float> _retakeMinutes;

        private static readonly Dictionary<string, Texture2D> Pictures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, float> Taken = new Dictionary<string, float>();
        private static readonly HashSet<string> Loaded = new HashSet<string>();

        private static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "SeneaL UI Unlocker Faces"); }
        }

        public static void Bind(ConfigFile cfg)
        {
            _reach = cfg.Bind("Party HUD", "Face Picture Distance", 30f,
                new ConfigDescription("How near, in meters, a member must be for their face picture to be taken.",
                    new AcceptableValueRange<float>(5f, 60f)));
            _retakeMinutes = cfg.Bind("Party HUD", "Face Picture Retake Minutes", 10f,
                new ConfigDescription(
                    "Minutes before a member's face picture is taken again, so a new look or haircut shows.",
                    new AcceptableValueRange<float>(1f, 120f)));
        }

        /// <summary>The face picture of a member, or null until one is taken.</summary>
        public static Texture2D Of(string key, Player player)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            if (Loaded.Add(key))
                Load(key);

            float when;
            bool retake = Taken.TryGetValue(key, out when)
                ? Time.time - when > _retakeMinutes.Value * 60f
                : true;
            if (retake && player != null && Player.m_localPlayer != null
                && Vector3.Distance(player.transform.position, Player.m_localPlayer.transform.position)
                   <= _reach.Value)
            {
                Taken[key] = Time.time;
                Take(key, player);
            }

            Texture2D picture;
            return Pictures.TryGetValue(key, out picture) ? picture : null;
        }

        private static string FileOf(string key)
        {
            // Names come off the network, so they are never trusted as file names.
            foreach (char bad in Path.GetInvalidFileNameChars())
                key = key.Replace(bad, '_');
            return Path.Combine(Folder, key + ".png");
        }

        private static void Load(string key)
        {
            try
            {
                string file = FileOf(key);
                if (Decode == null || !File.Exists(file))
                    return;
                var picture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                object ok = Decode.Invoke(null, new object[] { picture, File.ReadAllBytes(file) });
                if (ok is bool && (bool)ok)
                    Pictures[key] = picture;
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// PNG encoding and decoding are looked up by name, so where that module
        /// is missing the methods are null and the picture is simply not kept.
        /// </summary>
        private static readonly Type Conversion = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        private static readonly MethodInfo Encode = Conversion == null
            ? null
            : AccessTools.Method(Conversion, "EncodeToPNG", new[] { typeof(Texture2D) });
        private static readonly MethodInfo Decode = Conversion == null
            ? null
            : AccessTools.Method(Conversion, "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        private static Camera _camera;
        private static RenderTexture _target;

        private static void Take(string key, Player player)
        {
            Transform head = player.m_head;
            if (head == null)
                return;

            if (_camera == null)
            {
                var holder = new GameObject("LanviLin_FaceCamera");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _camera = holder.AddComponent<Camera>();
                _camera.enabled = false; // rendered by hand, at the moment of taking
                _camera.fieldOfView = 26f;
                _camera.nearClipPlane = 0.05f;
                _camera.farClipPlane = 4f; // only what is near the head is in shot
                _camera.clearFlags = CameraClearFlags.SolidColor;
                // A fixed dark background, so the head is always against the same
                // ground and never over wherever the member happened to stand.
                _camera.backgroundColor = new Color(0.11f, 0.09f, 0.07f, 1f);
                _target = new RenderTexture(Resolution, Resolution, 24, RenderTextureFormat.ARGB32);
                _camera.targetTexture = _target;
            }

            // A little in front of the face and a little above the head's point,
            // looking back at it, whatever way they happen to be standing.
            Vector3 eye = head.position + Vector3.up * 0.06f;
            Vector3 forward = player.transform.forward;
            _camera.transform.position = eye + forward * 0.62f;
            _camera.transform.LookAt(eye);
            // Only what is on their own layer is in the shot.
            _camera.cullingMask = 1 << player.gameObject.layer;

            // The helmet is hidden for the shot and shown again afterwards.
            var hidden = new List<Renderer>();
            VisEquipment visual = player.GetComponent<VisEquipment>();
            if (visual != null && visual.m_helmetItemInstance != null)
            {
                foreach (Renderer mesh in visual.m_helmetItemInstance.GetComponentsInChildren<Renderer>())
                {
                    if (!mesh.enabled)
                        continue;
                    mesh.enabled = false;
                    hidden.Add(mesh);
                }
            }

            RenderTexture held = RenderTexture.active;
            try
            {
                _camera.Render();
                RenderTexture.active = _target;
                Texture2D picture;
                if (!Pictures.TryGetValue(key, out picture))
                {
                    picture = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false);
                    Pictures[key] = picture;
                }
                picture.ReadPixels(new Rect(0, 0, Resolution, Resolution), 0, 0);
                picture.Apply();

                if (Encode != null)
                {
                    var bytes = Encode.Invoke(null, new object[] { picture }) as byte[];
                    if (bytes != null)
                    {
                        Directory.CreateDirectory(Folder);
                        File.WriteAllBytes(FileOf(key), bytes);
                    }
                }
            }
            catch (IOException)
            {
                // Not kept – but the picture is already on screen this session.
            }
            finally
            {
                RenderTexture.active = held;
                foreach (Renderer mesh in hidden)
                    mesh.enabled = true;
            }
        }
    }
}
