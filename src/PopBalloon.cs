using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// A balloon in the team's colours over a target: type 0 a scene object that it follows, type 1 a
/// UI element. It grows after the delay, stays for the given time, then removes itself.
/// </summary>
public class PopBalloon : MonoBehaviour
{
	private GameObject									hTarget;
	private int											iType;
	private float										fOffset;

	/// <summary>
	/// The offset is the balloon's height above its target: 1 over a tank, 0 on a UI target.
	/// </summary>
	public void OnLaunch(int type, int team, GameObject target, float delay, string text, float scale, float time, float offset)
	{
		iType = type;
		hTarget = target;
		fOffset = offset;

		transform.Find("BalloonText").GetComponent<Text>().text = text;

		if(team == 1)
			transform.Find("BalloonImage").GetComponent<Image>().color = new Color(0.556f, 0.607f, 0.776f, 1.0f);
		else if(team == 2)
			transform.Find("BalloonImage").GetComponent<Image>().color = new Color(0.823f, 0.524f, 0.524f, 1.0f);

		transform.localScale = Vector3.zero;
		OnFollow();

		StartCoroutine(Launch(delay, scale, time));
	}

	IEnumerator Launch(float delay, float scale, float time)
	{
		yield return new WaitForSeconds(delay);

		iTween.ScaleTo(gameObject, iTween.Hash("scale", Vector3.one * scale, "easetype", iTween.EaseType.easeOutElastic, "time", 0.5f));

		yield return new WaitForSeconds(time);

		iTween.ScaleTo(gameObject, iTween.Hash("scale", Vector3.zero, "easetype", iTween.EaseType.easeOutQuart, "time", 0.25f));

		yield return new WaitForSeconds(0.25f);

		Destroy(gameObject);
	}

	void OnFollow()
	{
		if(hTarget != null)
			transform.position = hTarget.transform.position + Vector3.up * fOffset;
	}

	void LateUpdate()
	{
		if(iType == 0)
			OnFollow();
	}
}
