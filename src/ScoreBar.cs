using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The score bar: Democracy's share of the score fills from the left, Freedom's from the right,
/// and the player's side carries its mark.
/// </summary>
public class ScoreBar : MonoBehaviour
{
	public void OnSetTeam(int team)
	{
		transform.Find("Tank1Mark").GetComponent<Image>().enabled = (team == 1);
		transform.Find("Tank2Mark").GetComponent<Image>().enabled = (team == 2);
	}

	public void SetValue(float value)
	{
		transform.Find("DemocracyFill").GetComponent<Image>().fillAmount = value;
		transform.Find("FreedomFill").GetComponent<Image>().fillAmount = 1.0f - value;
	}
}
