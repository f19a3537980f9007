/*
 * Keeps the music and sound flags in PlayerPrefs. Both are read lazily, once, on the first getter
 * call, and each setter writes its flag through immediately.
 */
using UnityEngine;


public static class MyAudioSettings
{
	private static bool areSettingsLoaded;
	private static bool isMusicOn;
	private static bool isSoundOn;

	public static bool IsMusicOn
	{
		get { Load(); return isMusicOn; }
		set
		{
			// Music without sounds is totally acceptable
			isMusicOn = value;
			PlayerPrefs.SetInt("music", isMusicOn ? 1 : 0);
		}
	}

	public static bool IsSoundOn
	{
		get { Load(); return isSoundOn; }
		set
		{
			isSoundOn = value;
			PlayerPrefs.SetInt("sound", isSoundOn ? 1 : 0);
		}
	}


	static void Load()
	{
		if (areSettingsLoaded)
			return;

		// A key missing from PlayerPrefs defaults to 1, so music and sound both start on.
		isMusicOn = (PlayerPrefs.GetInt("music", 1) != 0) ? true : false;
		isSoundOn = (PlayerPrefs.GetInt("sound", 1) != 0) ? true : false;

		areSettingsLoaded = true;
	}
}
