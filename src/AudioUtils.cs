/*
 * Wraps AudioSource playback so that one-shot, random and looping sounds start only while the
 * stored sound setting is on. The shorter overloads pass a volume scale of 1.
 */
using System;
using UnityEngine;


public static class AudioUtils
{
	public static void PlaySound(AudioSource audioSource, AudioClip audioClip)
	{
		PlaySound(audioSource, audioClip, 1.0f);
	}


	public static void PlaySound(AudioSource audioSource, AudioClip audioClip, float volumeScale)
	{
		if (MyAudioSettings.IsSoundOn)
			audioSource.PlayOneShot(audioClip, volumeScale);
	}


	public static void PlayRandomSound(AudioSource audioSource, AudioClip[] audioClips)
	{
		PlayRandomSound(audioSource, audioClips, 1.0f);
	}


	public static void PlayRandomSound(AudioSource audioSource, AudioClip[] audioClips, float volumeScale)
	{
		// The int overload of Range excludes its upper bound, so the index runs from 0 to
		// Length-1.
		if (MyAudioSettings.IsSoundOn)
			audioSource.PlayOneShot(audioClips[UnityEngine.Random.Range(0, audioClips.Length)], volumeScale);
	}


	public static void StartLoopingSound(AudioSource audioSource, AudioClip audioClip)
	{
		if (MyAudioSettings.IsSoundOn)
		{
			audioSource.loop = true;
			audioSource.clip = audioClip;
			audioSource.Play();
		}
	}


	/// <summary>
	/// Stops playback whatever the sound setting is, so a loop started earlier can still be halted
	/// after sound is turned off.
	/// </summary>
	public static void StopLooping(AudioSource audioSource)
	{
		audioSource.loop = false;
		audioSource.Stop();
	}
}
