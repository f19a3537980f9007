/*
 * Keeps one banner ad alive across scene loads: the first instance persists and later copies
 * destroy themselves. Start asks ConfigLoader for the platform's banner id, and CreateBanner
 * builds and loads a bottom banner. The static Show and Hide calls act on that banner only once it
 * exists.
 */
using UnityEngine;
using GoogleMobileAds.Api;

public class BannerAds : MonoBehaviour {

    private const string ADMOB_BANNER_ID_ANDROID = "YOUR_ADMOB_BANNER_ID_ANDROID";
    private const string ADMOB_BANNER_ID_IOS = "YOUR_ADMOB_BANNER_ID_IOS";

    private BannerView bannerView;

    private static BannerAds instance = null;

    void Awake() {
        if(null == instance)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start ()
    {
        // Only the surviving instance requests an id; a duplicate was already marked for
        // destruction in Awake.
        if(instance != this)
            return;

        // The id comes from remote config, with the constant as fallback; iOS has its own key.
        if(Application.platform == RuntimePlatform.IPhonePlayer)
            ConfigLoader.GetValueForKeyAsync("ADMOB_BANNER_ID_IOS", ADMOB_BANNER_ID_IOS, CreateBanner, this);
        else
            ConfigLoader.GetValueForKeyAsync("ADMOB_BANNER_ID_ANDROID", ADMOB_BANNER_ID_ANDROID, CreateBanner, this);       
    }

    /// <summary>
    /// ConfigLoader calls this with the resolved id. SmartBanner sizes the banner's width to the
    /// screen.
    /// </summary>
    private void CreateBanner(string id)
    {
        bannerView = new BannerView(id, AdSize.SmartBanner, AdPosition.Bottom);

        AdRequest request = new AdRequest.Builder()
                                .Build();        

        bannerView.LoadAd(request);
    }

    void OnDestroy()
    {        
        // A duplicate being destroyed must not clear the static instance or the banner owned by
        // the surviving one.
        if(instance == this)
        {
            instance = null;
            if(bannerView != null)
            {
                bannerView.Destroy();
                bannerView = null;
            }
        }
    }

    public static void Show()
    {
        // Calls made before CreateBanner has run do nothing.
        if(null != instance && instance.bannerView != null)
        {
            instance.bannerView.Show();
        }
    }

    public static void Hide()
    {
        if(null != instance && instance.bannerView != null)
        {
            instance.bannerView.Hide();
        }
    }
}
