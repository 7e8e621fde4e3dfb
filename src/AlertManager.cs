using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Shows an alert's text on the scene's alert box for a few seconds, then hides it.
/// </summary>
public class AlertManager : MonoBehaviour
{
	static AlertManager									_instance;

	public static AlertManager instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<AlertManager>();

			return _instance;
		}
	}

	/// <summary>
	/// Type 0 is information; no other type is used.
	/// </summary>
	public void PopAlert(string sText, int iType)
	{
		StopCoroutine("ShowAlert");
		StartCoroutine("ShowAlert", sText);
	}

	IEnumerator ShowAlert(string sText)
	{
		Transform hAlertGroup = transform.Find("AlertGroup");
		hAlertGroup.Find("AlertText").GetComponent<Text>().text = sText;
		hAlertGroup.gameObject.SetActive(true);

		yield return new WaitForSeconds(3.0f);

		hAlertGroup.gameObject.SetActive(false);
	}
}
