/*
 * Wraps SeneaL UI's ElementSelect dropdown behind the mod's IChoice and passes each call through
 * to it, so the mod's lists open and behave as SeneaL UI's own do.
 */
using System;
using SeneaLUI.Hud;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanviLin
{
    /// <summary>
    /// SeneaL UI's own dropdown (ElementSelect) behind the mod's IChoice, so the mod's lists open as SeneaL UI's do.
    /// </summary>
    internal sealed class SeneaLChoice : IChoice
    {
        private readonly ElementSelect _select;

        private SeneaLChoice(RectTransform parent, float x, float y, float w, RectTransform popHost)
        {
            _select = new ElementSelect(parent, x, y, w, popHost);
        }

        public static IChoice Create(RectTransform parent, float x, float y, float w, RectTransform popHost) =>
            new SeneaLChoice(parent, x, y, w, popHost);

        public RectTransform Root => _select._root;

        public bool Open => _select.Open;

        public Action<int> OnPick
        {
            get => _select.OnPick;
            set => _select.OnPick = value;
        }

        /// <summary>
        /// An index of -1, or one past the end of the list, leaves the current choice to whatever
        /// ElementSelect keeps after binding.
        /// </summary>
        public void BindNames(string[] names, int current = -1)
        {
            _select.BindNames(names);
            if (current >= 0 && current < names.Length) _select.SetCurrent(names[current]);
        }

        public void SetCurrent(string name) => _select.SetCurrent(name);

        /// <summary>
        /// Returns whether a list was open, so a caller can tell whether the close did anything.
        /// </summary>
        public bool Close()
        {
            if (!_select.Open) return false;
            _select.Close();
            return true;
        }

        /// <summary>
        /// The dropdown is ticked against the nearest Canvas above the owner.
        /// </summary>
        public void Tick(Component owner) => _select.Tick(owner.GetComponentInParent<Canvas>());

        /// <summary>
        /// The popup is destroyed on its own besides the root, and either may already be gone.
        /// </summary>
        public void Dispose()
        {
            if (_select._root != null) Object.Destroy(_select._root.gameObject);
            if (_select._pop != null) Object.Destroy(_select._pop.gameObject);
        }
    }
}
