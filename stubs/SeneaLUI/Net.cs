// Stand-in for SeneaL UI's server policy, continued: what the settled limits allow, as the rest of SeneaL UI reads them.
namespace SeneaLUI.Net
{
    public static partial class Policy
    {
        /// <summary>The reach SeneaL UI gives itself where no limits apply.</summary>
        public const float OwnRange = 100f;
        public const float OwnOreRadius = 60f;
        public const float OwnRadarRange = 200f;

        public static bool CanQuickStack => Current == null || Current.QuickStack;

        public static float StackRange => Current == null ? OwnRange : Current.StackRange;

        public static float ChestRange => Current == null ? OwnRange : Current.ChestRange;

        public static float BuildRange => Current == null ? OwnRange : Current.BuildRange;

        public static bool CanOreDetect => Current == null || Current.OreDetect;

        public static float OreRadius => Current == null ? OwnOreRadius : Current.OreRange;

        public static RadarMode Radar => Current == null ? RadarMode.On : Current.Radar;

        public static float RadarRange => Current == null ? OwnRadarRange : Current.RadarRange;

        public static bool RadarMonsters => Current == null || Current.RadarMonsters;
    }
}
