using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// "+N EXP" that rises from where it was earned, flies to the rank bar and refreshes it there.
/// </summary>
public class PopExperience : MonoBehaviour
{
	private Vector3										vTarget;
	private float										fUpScale;

	/// <summary>
	/// Every caller passes type 1, the one kind there is.
	/// </summary>
	public void OnLaunch(int score, Vector3 position, Vector3 target, float scale, float upScale, int type)
	{
		GetComponentInChildren<Text>().text = "+" + score + " EXP";

		transform.position = position;
		transform.localScale = Vector3.one * scale;

		vTarget = target;
		fUpScale = upScale;

		iTween.MoveTo(gameObject, iTween.Hash("position", position + Vector3.up, "easetype", iTween.EaseType.easeOutQuart, "time", 0.4f, "oncomplete", "OnRisen"));
	}

	void OnRisen()
	{
		iTween.MoveTo(gameObject, iTween.Hash("position", vTarget, "easetype", iTween.EaseType.easeInOutCubic, "time", 0.5f, "oncomplete", "OnArrived"));
		iTween.ScaleTo(gameObject, iTween.Hash("scale", Vector3.one * fUpScale, "easetype", iTween.EaseType.easeInOutCubic, "time", 0.5f));
	}

	void OnArrived()
	{
		GameplayManager.instance.OnRefreshRank(true);

		Destroy(gameObject);
	}
}
