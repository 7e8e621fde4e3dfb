/*
 * Awake takes the first two AudioSource components in their order on the object and sets the
 * second to loop the ambient clip without starting it. Each Play method loads its clip from
 * Resources/Sounds by name on every call and plays it as a one-shot on the first source, so
 * effects overlap instead of cutting each other off.
 */
using UnityEngine;

/// <summary>
/// Kept across scenes: every sound of the game, each its own clip, through the object's two audio
/// sources, the first for effects and the second for the looping ambient.
/// </summary>
public class SoundManager : MonoBehaviour
{
	private AudioSource									hEffects;
	private AudioSource									hAmbient;

	static SoundManager									_instance;

	public static SoundManager instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<SoundManager>();

			return _instance;
		}
	}

	void Awake()
	{
		AudioSource[] hSources = GetComponents<AudioSource>();
		// Fewer than two sources on the object makes this throw.
		hEffects = hSources[0];
		hAmbient = hSources[1];

		hAmbient.clip = Clip("GameAmbient");
		hAmbient.loop = true;
	}

	AudioClip Clip(string sName)
	{
		return (AudioClip) Resources.Load("Sounds/" + sName, typeof(AudioClip));
	}

	void Play(string sName, float fVolume)
	{
		// A clip missing from Resources loads as null.
		hEffects.PlayOneShot(Clip(sName), fVolume);
	}

	public void PlaySlide1()			{ Play("Slide1", 1.0f); }
	public void PlaySlide2()			{ Play("Slide2", 1.0f); }
	public void PlayClick1()			{ Play("Click1", 1.0f); }
	public void PlayClick2()			{ Play("Click2", 1.0f); }
	public void PlayClick3()			{ Play("Click3", 1.0f); }
	public void PlayOrder()				{ Play("Order", 1.0f); }
	public void PlayNormalReload()		{ Play("NormalReload", 1.0f); }
	public void PlayRocketReload()		{ Play("RocketReload", 1.0f); }
	public void PlayGainEXP()			{ Play("GainEXP", 1.0f); }
	public void PlayLevelUp(float fVolume)	{ Play("LevelUp", fVolume); }
	public void PlayDemocracyWin()		{ Play("DemocracyWin", 1.0f); }
	public void PlayFreedomWin()		{ Play("FreedomWin", 1.0f); }

	public void PlayClick2OnScene(Vector3 vPosition)
	{
		// Plays through a temporary source placed in the world, not through the effects source, so
		// its volume falls off with distance from the listener.
		AudioSource.PlayClipAtPoint(Clip("Click2"), vPosition);
	}

	public void PlayGameAmbient()
	{
		hAmbient.Play();
	}

	public void StopGameAmbient()
	{
		hAmbient.Stop();
	}
}
