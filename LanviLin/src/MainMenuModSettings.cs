using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
	// The main menu gets a Mod Settings button next to its own Settings, opening SeneaL UI's mod settings
	// window.
	//
	// The window's view lives inside SeneaL UI and is reached by reflection: on the menu it is built
	// through its own Build, after its fonts and text styles are ready, and its PatchCm is applied after.
	internal sealed class MainMenuModSettings
	{
		private const string ModsViewType = "SeneaLUI.Hud.ModsView";

		private const string SkinType = "SeneaLUI.Theme.Skin";

		// The scale the window is built at on the main menu.
		private const float MenuCanvasPpu = 50f;

		private readonly ManualLogSource _log;

		private readonly FieldInfo _instance;
		private readonly FieldInfo _built;
		private readonly FieldInfo _failed;
		private readonly MethodInfo _build;
		private readonly MethodInfo _patchCm;
		private readonly FieldInfo _cache;

		// SeneaL UI's fonts and text styles, which the window needs before it is built.
		private readonly FieldInfo _fontsReady;
		private readonly MethodInfo _loadFonts;
		private readonly FieldInfo _dialogTitle;
		private readonly MethodInfo _initStyles;
		private readonly MethodInfo _show;

		private bool _gaveUp;
		private Button _button;

		private MainMenuModSettings(ManualLogSource log, Type modsView, Type skin)
		{
			_log = log;
			_instance = AccessTools.Field(modsView, "_i");
			_built = AccessTools.Field(modsView, "_built");
			_failed = AccessTools.Field(modsView, "_failed");
			_build = AccessTools.Method(modsView, "Build", Type.EmptyTypes);
			_patchCm = AccessTools.Method(modsView, "PatchCm", Type.EmptyTypes);
			_show = AccessTools.Method(modsView, "Show", Type.EmptyTypes);
			_cache = AccessTools.Field(skin, "Cache");
			// Optional: without either, the window is built anyway.
			Type fonts = TypeLookup.Find("SeneaLUI.Theme.Fonts");
			Type styles = TypeLookup.Find("SeneaLUI.Theme.TextStyles");
			_fontsReady = fonts == null ? null : AccessTools.Field(fonts, "Ready");
			_loadFonts = fonts == null ? null : AccessTools.Method(fonts, "Load", new[] { typeof(TMP_FontAsset) });
			_dialogTitle = styles == null ? null : AccessTools.Field(styles, "DialogTitle");
			_initStyles = styles == null ? null : AccessTools.Method(styles, "Init", Type.EmptyTypes);
		}

		private void EnsureStyles()
		{
			// Fonts first, then the styles, each only when not ready yet.
			if (_fontsReady != null && _loadFonts != null && _fontsReady.GetValue(null) is bool ready && !ready
				&& FejdStartup.instance.m_versionLabel != null)
			{
				_loadFonts.Invoke(null, new object[] { FejdStartup.instance.m_versionLabel.font });
			}
			if (_dialogTitle != null && _initStyles != null && _dialogTitle.GetValue(null) == null)
			{
				_initStyles.Invoke(null, null);
			}
		}

		/// <summary>
		/// Every member Tick relies on must have resolved. The skin cache must also already be a
		/// dictionary, because Tick casts it without checking.
		/// </summary>
		private bool Complete => _instance != null && _built != null && _failed != null && _build != null
			&& _patchCm != null && SkinScale.Available && _cache?.GetValue(null) is System.Collections.IDictionary;

		public static MainMenuModSettings Resolve(ManualLogSource log)
		{
			Type view = TypeLookup.Find(ModsViewType);
			Type skin = TypeLookup.Find(SkinType);
			MainMenuModSettings settings = view == null || skin == null ? null
				: new MainMenuModSettings(log, view, skin);
			if (settings == null || !settings.Complete)
			{
				// When anything is missing, the caller gets no instance.
				log.LogWarning("This SeneaL UI build does not have the mod settings window this mod builds on the main menu, so its key still works only in a world.");
				return null;
			}
			return settings;
		}

		public void Tick()
		{
			// Builds the window once, while the main menu is up and the window is neither built nor failed.
			if (_gaveUp || FejdStartup.instance == null)
			{
				return;
			}
			Component view = _instance.GetValue(null) as Component;
			// A view that is already built, or one whose build failed, is left alone.
			if (view == null || (bool)_built.GetValue(view) || (bool)_failed.GetValue(view))
			{
				return;
			}

			// Whatever this build leaves in SeneaL UI's skin cache is cleared again once it is done, so
			// entries made at the menu's scale are not reused elsewhere.
			IDictionary cache = (IDictionary)_cache.GetValue(null);
			// The keys are copied so the entries this build adds can be told apart afterwards.
			HashSet<object> before = new HashSet<object>(cache.Keys.Cast<object>());
			// The current scale is kept and restored in finally, whether or not the build
			// succeeds.
			float ppu = SkinScale.Ppu;
			try
			{
				SkinScale.Ppu = MenuCanvasPpu;
				EnsureStyles();
				_build.Invoke(view, null);
				// It is marked built here so the next tick returns early instead of building
				// again.
				_built.SetValue(view, true);
				_patchCm.Invoke(null, null);
			}
			catch (Exception exception)
			{
				// This stops both this build and the button from being tried again, and leaves the
				// view unbuilt so SeneaL UI builds it itself in a world.
				_gaveUp = true;
				_built.SetValue(view, false);
				// This removes whatever the failed build left under the view, going backwards so
				// the indices stay valid.
				for (int i = view.transform.childCount - 1; i >= 0; i--)
				{
					UnityEngine.Object.Destroy(view.transform.GetChild(i).gameObject);
				}
				_log.LogWarning("Could not build SeneaL UI's mod settings window on the main menu ("
					+ exception.GetBaseException().Message + "); its key works in a world as before.");
			}
			finally
			{
				SkinScale.Ppu = ppu;
				// ToList copies the new keys first, because removing entries while enumerating the
				// dictionary's keys would invalidate the enumeration.
				foreach (object key in cache.Keys.Cast<object>().Where(key => !before.Contains(key)).ToList())
				{
					cache.Remove(key);
				}
			}
		}

		// Adds the button the first time it is wanted, then shows or hides it.
		public void TickButton(bool wanted)
		{
			FejdStartup menu = FejdStartup.instance;
			if (menu == null || menu.m_menuList == null)
			{
				return;
			}
			// Without the view's Show method there is nothing for the button to call, so none is
			// added.
			if (_button == null && wanted && !_gaveUp && _show != null)
			{
				_button = AddButton(menu);
			}
			if (_button != null && _button.gameObject.activeSelf != wanted)
			{
				_button.gameObject.SetActive(wanted);
				// The menu's button list is kept in step with its children.
				menu.m_menuButtons = menu.m_menuList.GetComponentsInChildren<Button>();
			}
		}

		// A clone of the main menu's Settings button under it, its handler opening the window instead. The
		// clone's text is replaced and it is given a tooltip.
		private Button AddButton(FejdStartup menu)
		{
			// Inactive buttons are included, so a hidden Settings button is still found.
			Button settings = menu.m_menuList.GetComponentsInChildren<Button>(true).FirstOrDefault(IsSettingsButton);
			if (settings == null)
			{
				_gaveUp = true;
				_log.LogWarning("The main menu has no Settings button to place the Mod Settings button under; SeneaL UI's mod settings key still opens the window there.");
				return null;
			}
			GameObject gameObject = UnityEngine.Object.Instantiate(settings.gameObject, settings.transform.parent);
			gameObject.name = "SeneaL UI Mod Settings";
			// This places the clone directly below the Settings button in the same list.
			gameObject.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
			// The clone's listeners are replaced, so it no longer opens the Settings screen.
			Button button = gameObject.GetComponent<Button>();
			// A fresh event also drops the persistent OnButtonSettings call, which
			// RemoveAllListeners would leave in place.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => _show.Invoke(null, null));
			foreach (TMP_Text text in gameObject.GetComponentsInChildren<TMP_Text>(true))
			{
				text.text = Lang.T("MainMenuModSettings.ModSettings", "Mod Settings");
			}
			foreach (Text text in gameObject.GetComponentsInChildren<Text>(true))
			{
				text.text = Lang.T("MainMenuModSettings.ModSettings", "Mod Settings");
			}
			// The game's own tooltip prefab, taken from any tooltip on the menu; no tooltip is set if there
			// is none.
			GameObject template = menu.GetComponentsInChildren<UITooltip>(true).Select(t => t.m_tooltipPrefab)
				.FirstOrDefault(p => p != null);
			if (template != null)
			{
				UITooltip tooltip = gameObject.GetComponent<UITooltip>();
				if (tooltip == null)
				{
					tooltip = gameObject.AddComponent<UITooltip>();
				}
				tooltip.m_tooltipPrefab = template;
				tooltip.m_topic = "";
				tooltip.m_text = Lang.T("MainMenuModSettings.Tip",
					"Open SeneaL UI's mod settings, where every installed mod's settings can be changed.");
			}
			// This call leaves out inactive buttons, so hidden ones drop out of the menu's list.
			menu.m_menuButtons = menu.m_menuList.GetComponentsInChildren<Button>();
			return button;
		}

		// The Settings button is the one whose persistent listener calls OnButtonSettings.
		private static bool IsSettingsButton(Button button)
		{
			for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
			{
				if (button.onClick.GetPersistentMethodName(i) == "OnButtonSettings")
				{
					return true;
				}
			}
			return false;
		}
	}
}
