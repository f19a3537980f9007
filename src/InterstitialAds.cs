/*
 * Shows full-screen ads, preferring Unity Ads when one is ready and falling back to a preloaded
 * AdMob interstitial. One persistent instance reads the minimum pause and the platform's ad id
 * from ConfigLoader. On Android and iOS the id triggers Preload, which loads a fresh interstitial
 * each time one closes. ShowSometimes rate-limits Show using Time.time, and
 * ShowSometimesAfterDelay runs it from a coroutine on the instance.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.Advertisements;
using GoogleMobileAds.Api;

public class InterstitialAds : MonoBehaviour {
	private static InterstitialAds instance;

    private const string ADMOB_INTERSTITIAL_ID_ANDROID = "YOUR_ADMOB_INTERSTITIAL_ID_ANDROID";
    private const string ADMOB_INTERSTITIAL_ID_IOS = "YOUR_ADMOB_INTERSTITIAL_ID_IOS";

    private static string adMobInterstitialID = string.Empty;	
	private static GoogleMobileAds.Api.InterstitialAd adMobInterstitial;

    private const string MIN_PAUSE_BTW_INTERSTITIALS_SEC = "180";
	/// <summary>
	/// This default stays in effect until the config value parses, and it is kept if parsing fails.
	/// </summary>
	private static float minPauseBtwInterstitialsSec = 180.0f;
	/// <summary>
	/// Starts at 0, so with the default 180-second pause no ad shows until Time.time passes 180.
	/// </summary>
	private static float timestampLastInterstitialShown;

	void Awake() {
		if(null == instance){
			DontDestroyOnLoad(gameObject);
			instance = this;
		} else {
			Destroy(gameObject);
		}
	}

    private void Start()
    {
        if(instance != this)
            return;

        ConfigLoader.GetValueForKeyAsync("MIN_PAUSE_BTW_INTERSTITIALS_SEC", MIN_PAUSE_BTW_INTERSTITIALS_SEC, SetMinPauseBtwInterstitials, this);            
        if(Application.platform == RuntimePlatform.IPhonePlayer)
            ConfigLoader.GetValueForKeyAsync("ADMOB_INTERSTITIAL_ID_IOS", ADMOB_INTERSTITIAL_ID_IOS, InitInterstitial, this);
        else
            ConfigLoader.GetValueForKeyAsync("ADMOB_INTERSTITIAL_ID_ANDROID", ADMOB_INTERSTITIAL_ID_ANDROID, InitInterstitial, this);        
    }

    /// <summary>
    /// A value such as "90" sets a 90-second pause; text that cannot be parsed leaves the previous
    /// value and logs a warning.
    /// </summary>
    private void SetMinPauseBtwInterstitials(string value)
    {
        try
        {
            minPauseBtwInterstitialsSec = float.Parse(value);
        }
        catch(Exception e)
        {
            Debug.LogWarning("Can't parse minPauseBtwInterstitialsSec, using default value " + minPauseBtwInterstitialsSec + ". Error: " + e.Message);
        }
    }

    private void InitInterstitial(string id)
    {
        adMobInterstitialID = id;

        // Preloads only on Android and iOS. Elsewhere adMobInterstitial stays null, so Show can
        // display only a Unity Ads ad.
        if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            Preload();
        }
    }

	public static void Show() {
        if(Advertisement.IsReady())
        {
            Advertisement.Show();
        }
        else if(adMobInterstitial != null && adMobInterstitial.IsLoaded())
		{
			adMobInterstitial.Show();
		}
	}

    private static void Preload()
    {
        Debug.Log("Preloading AdMob Interstitial");

        adMobInterstitial = new InterstitialAd(adMobInterstitialID);

        // After each close the used ad is destroyed and a new one is requested, so one is normally
        // ready for the next Show.
        adMobInterstitial.OnAdClosed += (sender, e) =>
        {
            Debug.Log("AdMob Interstitial OnAdClosed");

            if(adMobInterstitial != null)
            {
                adMobInterstitial.Destroy();
                adMobInterstitial = null;
            }

            Preload();
        };

        AdRequest request = new AdRequest.Builder()
           .TagForChildDirectedTreatment(true)
           .Build();

        adMobInterstitial.LoadAd(request);
    }

	public static void ShowSometimes()
	{
		if(Time.time - timestampLastInterstitialShown > minPauseBtwInterstitialsSec)
		{
			Show();
			// The timestamp updates even when Show found no ready ad, so the pause restarts either
			// way.
			timestampLastInterstitialShown = Time.time;
		}
	}

	/// <summary>
	/// Does nothing when no instance exists, because the coroutine needs a live MonoBehaviour to
	/// run on.
	/// </summary>
	public static void ShowSometimesAfterDelay(float delaySecs)
	{
		if(null != instance)
		{
			instance.StartCoroutine(instance.ShowSometimesAfterDelayCoroutine(delaySecs));
		}
	}

	private IEnumerator ShowSometimesAfterDelayCoroutine(float delaySecs)
	{
		// The rate limit is checked after the wait ends, not when the call is scheduled.
		yield return new WaitForSeconds(delaySecs);
		ShowSometimes();
	}

	void OnDestroy() {
		// Only the surviving instance clears the static state and destroys the shared
		// interstitial; a destroyed duplicate leaves them untouched.
		if(instance == this){
			instance = null;								
			if(adMobInterstitial != null){
				adMobInterstitial.Destroy();
				adMobInterstitial = null;
			}
		}
	}
}
