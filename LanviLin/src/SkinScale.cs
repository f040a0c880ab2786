using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Reads which UI scale the selected skin was authored at, through SeneaL-UI's own
    /// Skin.Ppu, found by reflection.
    /// </summary>
    internal static class SkinScale
    {
        // 100 is Unity's own CanvasScaler default, so it reads as the unskinned case.
        private static readonly Type Skin = TypeLookup.Find("SeneaLUI.Theme.Skin");
        private static readonly FieldInfo Field = Skin == null ? null : Quiet.Field(Skin, "Ppu");
        private static readonly PropertyInfo Property = Skin == null || Field != null ? null : Quiet.Property(Skin, "Ppu");

        /// <summary>Whether the skin exposes its scale at all.</summary>
        public static bool Available => Field != null || Property != null;

        /// <summary>The pixels-per-unit the compiled panels were cut to, or 100.</summary>
        public static float Ppu
        {
            get
            {
                if (Field != null) return (float)Field.GetValue(null);
                return Property != null ? (float)Property.GetValue(null, null) : 100f;
            }
            set
            {
                if (Field != null) Field.SetValue(null, value);
                else Property?.SetValue(null, value, null);
            }
        }
    }
}
