// Stand-in for the ad networks: no Chartboost ad is ever cached, and AdMob only says what it
// would do.
using UnityEngine;

public class Ads : MonoBehaviour
{
	public bool IsChartboostPrepared() { return false; }

	public void OnPrepareAdmob() { print("ads: AdMob interstitial requested (stand-in)"); }

	public void OnShowAdmob() { print("ads: AdMob interstitial shown (stand-in)"); }

	public void OnShowChartboost() { print("ads: Chartboost ad shown (stand-in)"); }
}
