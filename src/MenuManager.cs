using UnityEngine;

/// <summary>
/// The menu's own buttons: play for a team, open the profile menu and quit. The profile menu
/// itself is MenuInterface, on the same object.
/// </summary>
public class MenuManager : MonoBehaviour
{
	private GameObject									MenuButtonsGroup;

	void Start()
	{
		MenuButtonsGroup = GameObject.Find("MenuButtonsGroup");

		// the stats page shows the server's game info and rankings
		NetworkManager.instance.OpenSocket();
		NetworkManager.instance.OnGetGameInfo();
		NetworkManager.instance.OnGetRankings();
	}

	/// <summary>
	/// 1 plays for Democracy, 2 for Freedom; a granted level loads the Gameplay scene.
	/// </summary>
	public void PlayButtonPressed(int team)
	{
		SoundManager.instance.PlayClick1();

		PlayerPrefs.SetInt("team", team);

		NetworkManager.instance.OpenSocket();
		NetworkManager.instance.OnRequestLevel();
	}

	public void OpenMenuButtonPressed()
	{
		MenuButtonsGroup.SetActive(false);

		GetComponent<MenuInterface>().OnOpenMenuButtonPressed();
	}

	public void CloseMenuButtonPressed()
	{
		MenuButtonsGroup.SetActive(true);
	}

	public void QuitButtonPressed()
	{
		SoundManager.instance.PlayClick1();

		GetComponent<MenuInterface>().StartCoroutine("OnQuit");
	}
}
