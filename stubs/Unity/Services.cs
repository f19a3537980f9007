// Stand-ins for Unity's services: Analytics and Advertisements write what they are asked to the
// engine's log (the ad service always has a placeholder ad ready).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult { Ok }

	public static class Analytics
	{
		public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
		{
			string data = eventData == null ? "" : string.Join(", ", eventData.Select(p => p.Key + "=" + p.Value));
			Engine.Log("Analytics event: " + customEventName + " {" + data + "}", Engine.LogKind.Log);
			return AnalyticsResult.Ok;
		}
	}
}

namespace UnityEngine.Advertisements
{
	public static class Advertisement
	{
		public static bool IsReady() => true;
		public static void Show() => Engine.Log("Ad: interstitial shown (Unity Ads)", Engine.LogKind.Log);
	}
}

namespace UnityEngine.Assertions
{
	/// <summary>The scripts name the namespace and call none of its checks.</summary>
	public static class Assert
	{
	}
}
