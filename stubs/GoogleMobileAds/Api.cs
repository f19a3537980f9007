// Stand-in for the Google Mobile Ads (AdMob) plug-in, GoogleMobileAds.Api: no ad service here.
// Each call writes what it was asked to the engine's log; an interstitial is closed as soon as
// it is shown.
using System;
using UnityEngine;

namespace GoogleMobileAds.Api
{
	public enum AdPosition { Top, Bottom }

	public class AdSize
	{
		readonly string name;
		AdSize(string name) { this.name = name; }
		public static readonly AdSize SmartBanner = new AdSize("SmartBanner");
		public override string ToString() => name;
	}

	public class AdRequest
	{
		internal bool childDirected;

		public class Builder
		{
			readonly AdRequest request = new AdRequest();
			public Builder TagForChildDirectedTreatment(bool tag) { request.childDirected = tag; return this; }
			public AdRequest Build() => request;
		}
	}

	public class BannerView
	{
		readonly string id;
		readonly AdSize size;
		readonly AdPosition position;

		public BannerView(string adUnitId, AdSize size, AdPosition position)
		{
			id = adUnitId; this.size = size; this.position = position;
			Debug.Log("Ad: banner " + id + " created (" + size + ", " + position + ")");
		}

		public void LoadAd(AdRequest request) => Debug.Log("Ad: banner " + id + " loaded");
		public void Show() => Debug.Log("Ad: banner " + id + " shown");
		public void Hide() => Debug.Log("Ad: banner " + id + " hidden");
		public void Destroy() => Debug.Log("Ad: banner " + id + " destroyed");
	}

	public class InterstitialAd
	{
		readonly string id;
		bool loaded;
		public event EventHandler<EventArgs> OnAdClosed;

		public InterstitialAd(string adUnitId) { id = adUnitId; }

		/// <summary>
		/// Loading here finishes at once and never fails, so IsLoaded is true right after this
		/// call; the real plug-in loads over the network and can report a failure.
		/// </summary>
		public void LoadAd(AdRequest request)
		{
			loaded = true;
			Debug.Log("Ad: interstitial " + id + " loaded");
		}

		public bool IsLoaded() => loaded;

		public void Show()
		{
			Debug.Log("Ad: interstitial " + id + " shown (AdMob)");
			loaded = false;
			OnAdClosed?.Invoke(this, EventArgs.Empty);
		}

		public void Destroy() => Debug.Log("Ad: interstitial " + id + " destroyed");
	}
}
