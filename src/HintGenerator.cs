/*
 * Shows a gameplay tip in the Text component on the same object. The hint index is kept in
 * PlayerPrefs under "HintIndex". A new index is drawn and saved only when scene index 1 loads, so
 * other scenes show the stored hint again.
 */
using UnityEngine;
using UnityEngine.UI;

public class HintGenerator : MonoBehaviour {

	private string[] hints;
	private int lastHintIndex;

	private Text hintText;

	void Start() {
		lastHintIndex = PlayerPrefs.GetInt("HintIndex", 0);
		hints = new string[7] {
			"You're invisible to your\nenemy when you're in\n<color=#96f363>Grass</color> unless you fire",

			"Crushing bricks can\nbe beneficial. Each brick\nis worth <color=#fff556>50</color> EXP Points!",

			"Rockets are powerful\nbut reloading takes <color=#ff644f>4</color>\nturns. Use them wisely!",

			"Stone blocks can't\nbe destroyed. Use them\nto take <color=#fff556>cover</color>!",

			"Your <color=#96f363>voting</color> power\nis your military <color=#96f363>level</color> -\nmaximum is level 50",

			"You can increase your\n<color=#96f363>EXP</color> in profile using\nvarious packs of <color=#96f363>EXP</color>",

			"You can get more <color=#96f363>EXP</color>\nPoints for scoring tanks\nhidden in the grass"
		};
		hintText = GetComponent<Text>();

		if (Application.loadedLevel == 1) {
			int newIndex = Random.Range(0, hints.Length);
			// Avoids repeating the previous hint: if the last index was 6 and 6 is drawn again, (6
			// + 1) % 7 gives 0.
			if (lastHintIndex == newIndex) newIndex = (newIndex + 1) % hints.Length;
			lastHintIndex = newIndex;
			PlayerPrefs.SetInt("HintIndex", lastHintIndex);
		}
		hintText.text = hints[lastHintIndex];
	}
}
