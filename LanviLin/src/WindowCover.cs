/*
 * Restores full opacity to an active window whose CanvasGroup still blocks raycasts but has faded.
 */
using UnityEngine;

namespace LanviLin;

internal static class WindowCover
{
    public static void Keep(RectTransform root)
    {
        // Null or hierarchy-inactive roots are left untouched.
        if (root == null || !root.gameObject.activeInHierarchy) return;
        CanvasGroup cg = root.GetComponent<CanvasGroup>();
        if (cg != null && cg.blocksRaycasts && cg.alpha < 1f) cg.alpha = 1f;
    }
}
