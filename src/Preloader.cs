using UnityEngine;

/// <summary>
/// Scene 0: stores the first-run defaults, keeps the managers across scenes and opens the menu.
/// </summary>
public class Preloader : MonoBehaviour
{
	void Start()
	{
		// CheckPlayerName in both scenes looks for "Guest"
		if(PlayerPrefs.GetString("player_name") == string.Empty)
		{
			PlayerPrefs.SetString("player_name", "Guest");
			AcceptManager();
		}

		DontDestroyOnLoad(NetworkManager.instance.gameObject);
		DontDestroyOnLoad(SoundManager.instance.gameObject);
		DontDestroyOnLoad(Achievements.instance.gameObject);

		Application.LoadLevel("Menu");
	}

	public static void AcceptManager()
	{
		PlayerPrefs.Save();
	}
}
