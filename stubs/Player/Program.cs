// Stand-in for the Unity player: loads a scene of the scene list (StartScreen unless one is
// named) and then reads commands, one a line, from standard input, printing the engine's log.
//   wait SECONDS | tap X Y | down X Y | up | key NAME | click METHOD [ARG...] | show | quit
using System;
using System.Globalization;
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		string prefs = System.IO.Path.Combine(Environment.CurrentDirectory, "PlayerPrefs.json");
		EngineLoop.Output = Console.WriteLine;
		EngineLoop.LoadPrefs(prefs);
		EngineLoop.LoadScene(args.Length > 0 ? args[0] : "StartScreen");

		string line;
		while (!EngineLoop.QuitRequested && (line = Console.ReadLine()) != null)
		{
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#")) continue;
			try
			{
				if (!Run(words)) break;
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
			{
				Console.WriteLine("? " + line + " (" + e.Message + ")");
			}
		}
		EngineLoop.SavePrefs(prefs);
		return 0;
	}

	static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

	static bool Run(string[] words)
	{
		switch (words[0])
		{
			case "wait": EngineLoop.Wait(Number(words[1])); break;
			case "tap": EngineLoop.Tap(Number(words[1]), Number(words[2])); break;
			case "down": EngineLoop.Down(Number(words[1]), Number(words[2])); break;
			case "up": EngineLoop.Up(); break;
			case "key": EngineLoop.Key((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
			case "click": EngineLoop.Click(words[1], words.Length > 2 ? string.Join(" ", words, 2, words.Length - 2) : null); break;
			case "show": foreach (string t in EngineLoop.Texts()) Console.WriteLine("  " + t); break;
			case "quit": return false;
			default: Console.WriteLine("? unknown command " + words[0]); break;
		}
		return true;
	}
}
