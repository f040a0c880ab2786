// Stand-in for the mod TalmeVik Radar (BepInEx GUID talmeVik.valheim.ui.radar, built on SeneaL UI's namespace): its plugin, and its blips, one dot per creature within its range on a minimap layer and a world map layer, laid out each frame.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeneaLUI.Radar
{
    [BepInPlugin("talmeVik.valheim.ui.radar", "TalmeVik Radar", "1.0.0")]
    public class RadarPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> On { get; private set; }
        public static ConfigEntry<float> Reach { get; private set; }

        private void Awake()
        {
            On = Config.Bind("Radar", "On", true, "Show the radar.");
            Reach = Config.Bind("Radar", "Range", 100f, "How far the radar sees, meters.");
            Blips.Current = new Blips(transform);
        }

        private void Update() => Blips.Current.Scan();
    }

    /// <summary>The radar's dots: the creatures within range, each with a dot on both layers.</summary>
    public sealed class Blips
    {
        public static Blips Current { get; set; }

        public static float Range => RadarPlugin.Reach == null ? 0f : RadarPlugin.Reach.Value;

        private readonly List<Transform> _who = new List<Transform>();

        public Blips(Transform host)
        {
            Small = new Layer(host, "RadarSmall");
            Large = new Layer(host, "RadarLarge");
        }

        public Layer Small { get; }

        public Layer Large { get; }

        /// <summary>What dot i shows.</summary>
        public Transform Who(int index) => index >= 0 && index < _who.Count ? _who[index] : null;

        /// <summary>Finds the creatures in range and shows a dot for each; the dots left over are hidden.</summary>
        public void Scan()
        {
            _who.Clear();
            Player player = Player.m_localPlayer;
            if (player != null && RadarPlugin.On.Value)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && !c.IsPlayer() && !c.IsDead() && Utils.DistanceXZ(c.transform.position, player.transform.position) <= Range) _who.Add(c.transform);
                }
            }
            Small.Lay(_who);
            Large.Lay(_who);
        }

        /// <summary>One map's dots, made as needed and reused.</summary>
        public sealed class Layer
        {
            private readonly RectTransform _root;
            private readonly List<RectTransform> _dots = new List<RectTransform>();
            private readonly List<Vector3> _at = new List<Vector3>();

            public Layer(Transform host, string name)
            {
                _root = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
                _root.SetParent(host, false);
            }

            /// <summary>How many dots were made so far.</summary>
            public int Made => _dots.Count;

            public void Lay(List<Transform> who)
            {
                _at.Clear();
                for (int i = 0; i < who.Count; i++)
                {
                    if (i == _dots.Count)
                    {
                        var dot = (RectTransform)new GameObject("dot" + i, typeof(RectTransform)).transform;
                        dot.SetParent(_root, false);
                        _dots.Add(dot);
                    }
                    _at.Add(who[i].position);
                    _dots[i].gameObject.SetActive(true);
                }
                for (int i = who.Count; i < _dots.Count; i++) _dots[i].gameObject.SetActive(false);
            }

            /// <summary>Dot i with the world point it marks; false when it marks nothing this frame.</summary>
            public bool Dot(int index, out Vector3 world, out bool shown, out RectTransform dot)
            {
                bool used = index >= 0 && index < _at.Count;
                world = used ? _at[index] : Vector3.zero;
                dot = index >= 0 && index < _dots.Count ? _dots[index] : null;
                shown = dot != null && dot.gameObject.activeSelf;
                return used;
            }
        }
    }
}
