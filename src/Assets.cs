/*
 * Holds audio clips and sprites set up on a prefab, reached through the static Instance property,
 * which gets the component via GetSingletonPrefabComponent with the name "Assets".
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class Assets : SingletonPrefab  
{
	public static Assets Instance { get { return GetSingletonPrefabComponent<Assets>("Assets"); } }

	[Serializable]
	public class PlayerSuccessSound
	{
		/// <summary>
		/// One success sound can have several interchangeable clip variants.
		/// </summary>
		public AudioClip[] variants;
	}

	public PlayerSuccessSound[] audioPlayerSuccess;
	public AudioClip audioPlayerFail;
	public AudioClip audioNewRound;
	public AudioClip audioRoundStart;
	public AudioClip audioRoundEnd;

	public Sprite sprTimer;
	/// <summary>
	/// Sized to one sprite per PlayerType value below NUM_OF; data serialized in the inspector
	/// replaces this initial array.
	/// </summary>
	public Sprite[] sprPlayerTypes = new Sprite[(int)GameSameScreenMultiplayerTeamed.PlayerType.NUM_OF];
	public Sprite sprScoreForVictory;
	public Sprite sprHighscore;

}
