/*
 * Holds a list of color themes on a singleton prefab and tracks which one is current. The saved
 * index is loaded from PlayerPrefs the first time CurrentTheme is read. ToggleTheme cycles the
 * index and saves it, and ApplyToResources pushes the current theme's font and button colors onto
 * every loaded Text, Button and Toggle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class GUITheme : SingletonPrefab  
{
	public static GUITheme Instance { get { return GetSingletonPrefabComponent<GUITheme>("GUITheme"); } }

	[Serializable]
	public class Theme
	{
		public Color cameraBackgroundColor;
		public Color fontColor;
		public Color dialogColor;
		public Color btnNormalColor;
		public Color btnHighlightedColor;
		public Color btnPressedColor;
		public Color btnImageColor;
		public Color gameObjectPrimaryColor;
		public Color gameObjectSecondaryColor;
	}

	public Theme[] themes;

	private static bool areSettingsLoaded = false;
	private static int curThemeID;

	public static Theme CurrentTheme 
	{ 
		get 
		{
			Load();
			return Instance.themes[curThemeID]; 
		}
	}

	private static void Load()
	{
		if(areSettingsLoaded)
			return;

		curThemeID = PlayerPrefs.GetInt("gui_theme_id");
		// Clamps the saved index into range; for example, 5 with 2 themes becomes 1. A missing key
		// reads as 0.
		curThemeID = Mathf.Max(0, Mathf.Min(Instance.themes.Length - 1, curThemeID));
		
		areSettingsLoaded = true;
	}

	public static void ToggleTheme()
	{
		// The index wraps around: with 2 themes, index 1 goes back to 0.
		curThemeID = (curThemeID + 1) % Instance.themes.Length;
		PlayerPrefs.SetInt("gui_theme_id", curThemeID);
	}

	public static void ApplyToResources()
	{
		// FindObjectsOfTypeAll also returns inactive objects, so panels that are currently hidden
		// get the theme too.
		Text[] texts = Resources.FindObjectsOfTypeAll<Text>();

		foreach(Text text in texts)
		{
			text.color = CurrentTheme.fontColor;
		}

		Button[] btns = Resources.FindObjectsOfTypeAll<Button>();

		foreach(Button btn in btns)
		{
			// ColorBlock is a struct, so it is copied, edited and assigned back; editing
			// btn.colors in place would change only a copy.
			ColorBlock colors = btn.colors;
			colors.normalColor = CurrentTheme.btnNormalColor;
			colors.highlightedColor = CurrentTheme.btnHighlightedColor;
			colors.pressedColor = CurrentTheme.btnPressedColor;
			btn.colors = colors;
		}

		Toggle[] toggles = Resources.FindObjectsOfTypeAll<Toggle>();

		foreach(Toggle tgl in toggles)
		{
			ColorBlock colors = tgl.colors;
			colors.normalColor = CurrentTheme.btnNormalColor;
			colors.highlightedColor = CurrentTheme.btnHighlightedColor;
			colors.pressedColor = CurrentTheme.btnPressedColor;
			tgl.colors = colors;
		}
	}
}
