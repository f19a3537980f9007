/*
 * Downloads a text config for this application once, through a coroutine, and reads quoted values
 * out of it by key. Load starts the download only if none is running or has finished. LoadAsync
 * stores the text, raises the loaded or failed event, and then sets hasLoaded in both cases.
 * GetValueForKeyAsync answers at once when loading is done. Otherwise it subscribes callbacks that
 * run when either event fires, so each caller gets the parsed value or its default.
 */
using System;
using System.Collections;
using UnityEngine;

public static class ConfigLoader
{
	public const string CONFIG_WEBSITE = "https://config.example/";

	public static bool isLoading = false;
	public static bool hasLoaded = false;

	public static event Action OnConfigLoadedEvent;
	public static event Action OnConfigLoadFailedEvent;

	public static string configText = String.Empty;


	public static void Load(MonoBehaviour monoBehavior)
	{
		// Outside when (!hasLoaded) to add support for load order in GetValueForKeyAsync
		if (hasLoaded || isLoading)
			return;

		isLoading = true;
		monoBehavior.StartCoroutine(LoadAsync());
	}


	static IEnumerator LoadAsync()
	{
		string configFileURL = CONFIG_WEBSITE;
		// The request name is the application identifier, then .txt, then fixed query parameters.
		configFileURL += Application.identifier + ".txt" + "?attredirects=0&d=1";

		Debug.Log("Loading config from " + configFileURL);
		WWW www = new WWW(configFileURL);
		yield return www;

		if (!String.IsNullOrEmpty(www.error))
		{
			Debug.LogError("Error .. " + www.error);

			if (OnConfigLoadFailedEvent != null)
				OnConfigLoadFailedEvent();

		}
		else
		{
			configText = www.text;
			Debug.Log("Config file contents:\n==>\n" + www.text + "\n<==\n");

			if (OnConfigLoadedEvent != null)
				OnConfigLoadedEvent();
		}

		// This is set on failure too, so later lookups see empty text and fall back to their
		// defaults.
		hasLoaded = true;
	}

	public static void GetValueForKeyAsync(string key, string defaultValue, Action<string> callbackOnDone, MonoBehaviour monoBehavior)
	{
		if (hasLoaded)
		{
			string result = ParseValueOfKey(key, defaultValue);
			callbackOnDone(result);
			return;
		}

		OnConfigLoadedEvent    += () => { string result = ParseValueOfKey(key, defaultValue); callbackOnDone(result); };
		OnConfigLoadFailedEvent+= () => {                                                     callbackOnDone(defaultValue); };

		// This ensures Load order - so that even asynchronous downloads alway report the results in order
		if (isLoading == false)
			Load(monoBehavior);
	}


	static string ParseValueOfKey(string key, string defaultValue)
	{
		string result = defaultValue;

		if (string.IsNullOrEmpty(configText))
		{
			Debug.LogWarning("Using default value for key '" + key + "': '" + defaultValue + "' because config file is empty or failed to load");
			return result;
		}

		// Any exception from parsing is logged, and the default value is returned instead.
		try
		{
			result = TryParseValueOfKey(key);
		}
		catch (Exception e)
		{
			Debug.LogError(e.Message);
		}

		return result;
	}

	static string TryParseValueOfKey(string key)
	{
		int keyPos = configText.IndexOf(key);
		if (keyPos == -1)
			throw new Exception("Key " + key + " not found in config");

		// The search for the opening quote starts right after the key, so any text between them,
		// such as " = ", is skipped. Example: in title = "Hello" the quotes sit at 8 and 14, which
		// gives Substring(9, 5), that is Hello.
		int equalSignPos = keyPos + key.Length;
		int valueBeginPos = configText.IndexOf('"', equalSignPos);
		if (valueBeginPos == -1)
			throw new Exception("Value is missing for key " + key + " in config");

		valueBeginPos++;
		int valueEndPos = configText.IndexOf('"', valueBeginPos);
		if (valueEndPos == -1)
			throw new Exception("Value is corrupt for key " + key + " in config");

		// if "" then the value is empty
		if (valueEndPos == valueBeginPos)
			throw new Exception("Value is empty for key " + key + " in config");

		string value = configText.Substring(valueBeginPos, valueEndPos - valueBeginPos);

		Debug.Log("Key \"" + key + "\", Value \"" + value + "\"");

		return value;
	}

}
