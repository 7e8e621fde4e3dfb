using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// A text such as "Turn N" at a local position: it shows for a second, fades out and goes.
/// </summary>
public class PopText : MonoBehaviour
{
	public void OnLaunch(string text, Vector3 position, float scale, float delay)
	{
		Text hText = GetComponent<Text>();
		hText.text = text;

		transform.localPosition = position;
		transform.localScale = Vector3.one * scale;

		StartCoroutine(FadeOut(hText, delay));
	}

	IEnumerator FadeOut(Text hText, float delay)
	{
		yield return new WaitForSeconds(delay + 1.0f);

		for(float fAlpha = 1.0f; fAlpha > 0; fAlpha -= Time.deltaTime * 2.0f)
		{
			hText.color = new Color(hText.color.r, hText.color.g, hText.color.b, fAlpha);
			yield return null;
		}

		Destroy(gameObject);
	}
}
