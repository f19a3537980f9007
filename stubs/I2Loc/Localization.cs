// Replacement for the I2 Localization plug-in (namespace I2.Loc): reads the English terms of
// Data/Localization.json ("TERM": "text"); a term that is missing is logged and returned as is.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace I2.Loc
{
	public static class LocalizationManager
	{
		public static string CurrentLanguageCode { get; set; } = "en";
		static Dictionary<string, string> terms;

		internal static string GetTranslation(string term)
		{
			if (terms == null)
			{
				string file = Path.Combine(EngineLoop.DataPath, "Data", "Localization.json");
				terms = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
			}
			if (terms.TryGetValue(term, out string text)) return text;
			Debug.LogWarning("Localization term '" + term + "' is missing");
			return term;
		}
	}

	public static class ScriptLocalization
	{
		public static string Get(string term) => LocalizationManager.GetTranslation(term);
	}
}
