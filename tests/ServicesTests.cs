/*
 * Runs the StartScreen scene against a loopback HTTP server that serves a chosen config text, or a
 * 404 when the text is null. It checks config lookups, banner and interstitial ads, and the
 * persistent music player. Launch starts the server, loads the scene and runs two seconds of
 * engine time for the download, then disposes the server. Disposing clears UNITY_URL_BASE, so
 * later loads fall back to Scene.Load's closed port. Ad and sound events are checked by the exact
 * text of the engine's log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>Remote config, ads and music, as the StartScreen scene's objects run them.</summary>
public class ServicesTests
{
	/// <summary>
	/// A loopback HTTP server for the config file (404 when there is none), with UNITY_URL_BASE
	/// pointing at it until disposed.
	/// </summary>
	sealed class ConfigServer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the OS pick a free port, which is read back when UNITY_URL_BASE is set.
		/// </summary>
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly List<string> Requests = new List<string>();

		public ConfigServer(string config)
		{
			listener.Start();
			Environment.SetEnvironmentVariable("UNITY_URL_BASE", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			// Requests are served on a background task, one connection at a time, until Dispose
			// stops the listener.
			Task.Run(() => Serve(config));
		}

		void Serve(string config)
		{
			// Stopping the listener makes the blocking accept or stream calls throw, and those
			// exception types end the loop quietly.
			try
			{
				while (true)
				{
					using TcpClient client = listener.AcceptTcpClient();
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream);
					// Only the request line is kept. The lock guards the list, which the test
					// thread reads while this task writes it.
					lock (Requests) Requests.Add(reader.ReadLine());
					// Reads and drops the headers up to the blank line that ends them.
					while (!string.IsNullOrEmpty(reader.ReadLine())) { }
					byte[] body = Encoding.UTF8.GetBytes(config ?? "");
					// A null config gives a 404, while an empty string still gives 200 with an
					// empty body.
					string status = config == null ? "404 Not Found" : "200 OK";
					// Content-Length together with Connection: close tells the client where the
					// body ends, so each connection carries one request.
					stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
					stream.Write(body);
				}
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is IOException) { }
		}

		public void Dispose()
		{
			listener.Stop();
			Environment.SetEnvironmentVariable("UNITY_URL_BASE", null);
		}
	}

	/// <summary>Starts StartScreen with the config served, and runs it until the download is over.</summary>
	static ConfigServer Launch(string config, Action whileLoading = null)
	{
		// The server is disposed when the method returns, but the returned object still holds the
		// recorded Requests for the assertions.
		using (ConfigServer server = new ConfigServer(config))
		{
			Scene.Load("StartScreen");
			whileLoading?.Invoke();
			EngineLoop.Wait(2);
			return server;
		}
	}

	static int Count(string line) => EngineLoop.LogLines.Count(l => l == line);

	[Fact]
	public void ConfigIsDownloadedOnceAndAnswersComeInOrderAlsoWhenItFails()
	{
		// The first pass serves a config; the second gets a 404, and every lookup must then fall
		// back to its default.
		foreach (string config in new[] { "SPEED = \"12\"\nSIZE = \"7\"\n", null })
		{
			List<string> answers = new List<string>();
			ConfigServer server = Launch(config, () =>
			{
				ConfigLoader.GetValueForKeyAsync("SPEED", "1", answers.Add, Scene.Script<GUIStartScreen>());
				ConfigLoader.GetValueForKeyAsync("MISSING", "2", answers.Add, Scene.Script<GUIStartScreen>());
				// Lookups made before the download ends are held, so nothing has answered yet.
				Assert.Empty(answers);
			});
			ConfigLoader.GetValueForKeyAsync("SIZE", "3", answers.Add, Scene.Script<GUIStartScreen>());

			// The two held lookups answer in call order, then the later SIZE lookup. With the 404
			// each answer is its default.
			Assert.Equal(config != null ? new[] { "12", "2", "7" } : new[] { "1", "2", "3" }, answers);
			// A single request across three lookups shows the file is fetched only once.
			Assert.Equal(new[] { "GET /com.DefaultCompany.Games.txt?attredirects=0&d=1 HTTP/1.1" }, server.Requests);
		}
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void OneBannerWithTheConfigIdSurvivesSceneLoadsAndShowsOnceCreated()
	{
		// Show is called while the config is still loading, before the banner ID is known.
		Launch("ADMOB_BANNER_ID_ANDROID = \"ca-test\"\n", BannerAds.Show);
		BannerAds banner = Scene.Script<BannerAds>();
		EngineLoop.Click("LoadScene", "StartScreen");
		EngineLoop.Wait(1);
		BannerAds.Show();
		BannerAds.Hide();

		Assert.Same(banner, Scene.Script<BannerAds>());
		Assert.Single(UnityEngine.Object.FindObjectsOfType<BannerAds>());
		// Two Show calls and a scene reload still give one created banner and one "shown" line.
		Assert.Equal(new[] { "Ad: banner ca-test created (SmartBanner, Bottom)", "Ad: banner ca-test loaded", "Ad: banner ca-test shown", "Ad: banner ca-test hidden" },
			EngineLoop.LogLines.Where(l => l.StartsWith("Ad: banner")));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void InterstitialsKeepTheConfigPauseAndAnUnparsablePauseKeepsTheDefault()
	{
		const string shown = "Ad: interstitial shown (Unity Ads)";
		Launch("MIN_PAUSE_BTW_INTERSTITIALS_SEC = \"5\"\n");
		InterstitialAds.ShowSometimes();
		EngineLoop.Click("LoadScene", "StartScreen");
		EngineLoop.Wait(4);
		// The 5 s pause from the config keeps both calls so far from showing an ad.
		Assert.Equal(0, Count(shown));

		InterstitialAds.ShowSometimesAfterDelay(1);
		EngineLoop.Wait(0.5f);
		Assert.Equal(0, Count(shown));
		EngineLoop.Wait(1);
		InterstitialAds.ShowSometimes();
		// About 7.5 s of engine time have passed since the load, more than the 5 s pause, so this
		// call shows one ad.
		Assert.Equal(1, Count(shown));
		Assert.Single(UnityEngine.Object.FindObjectsOfType<InterstitialAds>());

		Launch("MIN_PAUSE_BTW_INTERSTITIALS_SEC = \"soon\"\n");
		EngineLoop.Wait(10);
		// Twelve seconds after this load there is still no ad, so the unparsable "soon" did not
		// replace the pause.
		InterstitialAds.ShowSometimes();
		Assert.Equal(0, Count(shown));
		Assert.Empty(Scene.Exceptions);
	}

	[Fact]
	public void OneMusicPlayerKeepsPlayingAcrossSceneLoadsAndAnotherClipReplacesIt()
	{
		Scene.Load("StartScreen");
		PersistentMusicPlayer player = Scene.Script<PersistentMusicPlayer>();
		EngineLoop.Click("LoadScene", "StartScreen");
		EngineLoop.Wait(1);
		Assert.Same(player, Scene.Script<PersistentMusicPlayer>());
		// One "plays" line after a second load of StartScreen shows the same player kept playing.
		Assert.Equal(1, Count("Sound: clip plays on PersistentMusicPlayer"));

		PersistentMusicPlayer.Pause();
		Assert.False(player.GetComponent<AudioSource>().isPlaying);
		PersistentMusicPlayer.Resume();
		Assert.True(player.GetComponent<AudioSource>().isPlaying);

		GameObject other = new GameObject("OtherMusic");
		// The object stays inactive while the component is added, so the clip is set before the
		// component's start-up code runs on activation.
		other.SetActive(false);
		other.AddComponent<PersistentMusicPlayer>().GetComponent<AudioSource>().clip = new AudioClip { name = "Other" };
		other.SetActive(true);
		EngineLoop.Frame();
		Assert.Same(other, Scene.Script<PersistentMusicPlayer>().gameObject);
		Assert.Single(UnityEngine.Object.FindObjectsOfType<PersistentMusicPlayer>());
		Assert.Equal(1, Count("Sound: Other plays on OtherMusic"));

		// The hook turns music off after Scene.Load has wiped prefs and reset statics, but before
		// the scene starts.
		Scene.Load("StartScreen", _ => MyAudioSettings.IsMusicOn = false);
		Assert.Equal(0, Count("Sound: clip plays on PersistentMusicPlayer"));
		Assert.False(Scene.Script<PersistentMusicPlayer>().GetComponent<AudioSource>().isPlaying);
		Assert.Empty(Scene.Exceptions);
	}
}
