using UnityEngine;


[RequireComponent(typeof(AudioSource))]
public class PersistentMusicPlayer : CheckedMonoBehaviour
{
	static PersistentMusicPlayer instance = null;


	protected override void OnAwake()
	{
		// If there's alive instance already
		// AND that's the not current instance
		// Then the current instance should be destroyed as there's already playing music in the instance
		// (if only its music is different, it is being destroyed as well - there's no use for that player anymore)
		if (IsAnotherPersistentPlayerAlive() && !IsOtherPlayerPlayingDifferentMusic())
		{
			Destroy(gameObject);
			return;
		}

		else if (IsAnotherPersistentPlayerAlive() && IsOtherPlayerPlayingDifferentMusic())
		{
			DestroyPersistentPlayer();
		}

		// instance is dead or new 
		{
			instance = this;
			// Keeps this player alive across scene loads until DestroyPersistentPlayer runs.
			DontDestroyOnLoad(gameObject);
		}


		if (MyAudioSettings.IsMusicOn)
			GetComponent<AudioSource>().Play();
		else
			Pause();
	}


	bool IsAnotherPersistentPlayerAlive() => instance != null && instance != this;
	/// <summary>
	/// Only called after IsAnotherPersistentPlayerAlive succeeds through &amp;&amp;, so instance is
	/// non-null here.
	/// </summary>
	bool IsOtherPlayerPlayingDifferentMusic() => GetComponent<AudioSource>().clip != instance.GetComponent<AudioSource>().clip;


	public static void DestroyPersistentPlayer()
	{
		if (null != instance)
		{
			Destroy(instance.gameObject);
			instance = null;
		}
	}


	public static void Pause()
	{
		if (null != instance)
			instance.GetComponent<AudioSource>().Pause();
	}


	public static void Resume()
	{
		if (null != instance)
			instance.GetComponent<AudioSource>().Play();
	}
}
