using UnityEngine;

/// <summary>
/// The links that the menus open. Update asks the config for each URL; until it answers, or when
/// it has none, the default is used.
/// </summary>
public static class WebLinks
{
	private static string rateGameURL = "market://details?id=" + Application.identifier;
	private static string moreGamesURL = "https://games.example/more-games";
	private static string downloadStringsFileURL = "https://games.example/strings.csv";
	private static string sendCorrectedStringsFileURL = "https://games.example/strings-corrections";

	public static void Update(MonoBehaviour monoBehaviour)
	{
		ConfigLoader.GetValueForKeyAsync("RATE_GAME_URL", rateGameURL, url => rateGameURL = url, monoBehaviour);
		ConfigLoader.GetValueForKeyAsync("MORE_GAMES_URL", moreGamesURL, url => moreGamesURL = url, monoBehaviour);
		ConfigLoader.GetValueForKeyAsync("DOWNLOAD_STRINGS_FILE_URL", downloadStringsFileURL, url => downloadStringsFileURL = url, monoBehaviour);
		ConfigLoader.GetValueForKeyAsync("SEND_CORRECTED_STRINGS_FILE_URL", sendCorrectedStringsFileURL, url => sendCorrectedStringsFileURL = url, monoBehaviour);
	}

	public static void RateGame()
	{
		Application.OpenURL(rateGameURL);
	}

	public static void OpenMoreGames()
	{
		Application.OpenURL(moreGamesURL);
	}

	public static void DownloadStringsFile()
	{
		Application.OpenURL(downloadStringsFileURL);
	}

	public static void SendCorrectedStringsFile()
	{
		Application.OpenURL(sendCorrectedStringsFileURL);
	}
}
