// Stand-in for the Unity engine (UnityEngine): camera, sprites, audio, canvas and WWW. Nothing is
// drawn; audio is written to the engine's log instead of played.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
	/// <summary>Orthographic: ortographicSize world units from the centre to the top of the screen.</summary>
	public class Camera : Behaviour
	{
		public float orthographicSize = 2;
		public Color backgroundColor;

		public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			float unitsPerPixel = orthographicSize * 2 / Screen.height;
			Vector3 c = transform.position;
			return new Vector3(c.x + (p.x - Screen.width * 0.5f) * unitsPerPixel, c.y + (p.y - Screen.height * 0.5f) * unitsPerPixel, c.z + p.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			float pixelsPerUnit = Screen.height / (orthographicSize * 2);
			Vector3 c = transform.position;
			return new Vector3((p.x - c.x) * pixelsPerUnit + Screen.width * 0.5f, (p.y - c.y) * pixelsPerUnit + Screen.height * 0.5f, p.z - c.z);
		}
	}

	/// <summary>A blank sprite: 0.2 x 0.2 world units around its pivot, unless the scene list gives its size.</summary>
	public class Sprite : Object
	{
		internal Vector2 size = new Vector2(0.2f, 0.2f);
		public float pixelsPerUnit => 100;
		public Rect rect => new Rect(0, 0, size.x * pixelsPerUnit, size.y * pixelsPerUnit);
		public Bounds bounds => new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0));
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public int sortingOrder;
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

		/// <summary>The axis-aligned box around a local box turned and scaled as the object is.</summary>
		internal static Bounds WorldBox(Transform t, Vector2 center, Vector2 size)
		{
			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, 0), max = new Vector3(float.MinValue, float.MinValue, 0);
			for (int i = 0; i < 4; i++)
			{
				Vector3 local = new Vector3(center.x + size.x * ((i & 1) == 0 ? -0.5f : 0.5f), center.y + size.y * ((i & 2) == 0 ? -0.5f : 0.5f), 0);
				Vector3 w = t.TransformPoint(local);
				min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), 0);
				max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), 0);
			}
			Bounds b = new Bounds((min + max) * 0.5f, max - min);
			b.center = new Vector3(b.center.x, b.center.y, t.position.z);
			return b;
		}
	}

	public class SpriteRenderer : Renderer
	{
		public Sprite sprite;
		public Color color = Color.white;
		public bool flipX, flipY;
		public Vector2 size => sprite == null ? Vector2.zero : (Vector2)sprite.bounds.size;
		public override Bounds bounds => sprite == null ? base.bounds : WorldBox(transform, Vector2.zero, sprite.bounds.size);
	}

	public class AudioClip : Object
	{
		public float length => 1;
	}

	/// <summary>Writes what it plays to the engine's log; a null clip plays nothing.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		[NonSerialized] bool playing;

		public bool isPlaying => playing;

		public void Play()
		{
			if (clip == null) { Engine.Log("Sound: nothing to play on " + name + " (no clip)", Engine.LogKind.Log); return; }
			playing = true;
			Engine.Log("Sound: " + clip.name + " plays on " + name + (loop ? " (loop)" : ""), Engine.LogKind.Log);
		}

		public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1);
		public void PlayOneShot(AudioClip c, float volumeScale)
		{
			if (c == null) { Engine.Log("Sound: nothing to play on " + name + " (null clip)", Engine.LogKind.Log); return; }
			Engine.Log("Sound: " + c.name + " plays once on " + name, Engine.LogKind.Log);
		}

		public void Pause()
		{
			playing = false;
			Engine.Log("Sound: " + (clip == null ? "nothing" : clip.name) + " paused on " + name, Engine.LogKind.Log);
		}

		public void Stop()
		{
			playing = false;
			Engine.Log("Sound: " + (clip == null ? "nothing" : clip.name) + " stopped on " + name, Engine.LogKind.Log);
		}
	}

	public class Canvas : Behaviour, IRectTransformComponent
	{
		public int sortingOrder;
	}

	/// <summary>
	/// A real HTTP GET. The environment variable UNITY_URL_BASE (e.g. http://127.0.0.1:8765), when
	/// set, replaces the scheme and host of every request.
	/// </summary>
	public class WWW : IDisposable
	{
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		readonly Task<HttpResponseMessage> request;
		string body, failure;
		bool done;

		public WWW(string url)
		{
			this.url = url;
			string target = Redirect(url);
			try { request = client.GetAsync(target); }
			catch (Exception e) { failure = e.Message; done = true; }
		}

		public string url { get; }

		static string Redirect(string url)
		{
			string baseUrl = Environment.GetEnvironmentVariable("UNITY_URL_BASE");
			if (string.IsNullOrEmpty(baseUrl)) return url;
			Uri u = new Uri(url);
			return baseUrl.TrimEnd('/') + u.PathAndQuery;
		}

		public bool isDone
		{
			get
			{
				if (done || request == null) return done;
				// While a request is in flight a frame takes its 1/60 s of real time, as in Unity.
				if (!request.IsCompleted) ((IAsyncResult)request).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(EngineLoop.FrameSeconds));
				if (!request.IsCompleted) return false;
				if (request.IsFaulted || request.IsCanceled) failure = request.Exception?.GetBaseException().Message ?? "Request canceled";
				else if (!request.Result.IsSuccessStatusCode) failure = (int)request.Result.StatusCode + " " + request.Result.ReasonPhrase;
				else body = request.Result.Content.ReadAsStringAsync().Result;
				done = true;
				return true;
			}
		}

		public string text => isDone ? body ?? "" : "";
		public string error => isDone ? failure : null;
		public void Dispose() { }
	}
}
