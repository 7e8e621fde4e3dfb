// Replacement for the iTween tweening library, written for this project from what its scripts
// call: MoveTo and ScaleTo really interpolate over frames with the named easings, and the
// callbacks go out by SendMessage. It is not iTween's code.
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
	public enum EaseType { easeOutQuart, easeInOutCubic, easeOutElastic, linear }

	private bool bScale;
	private Hashtable hArgs;
	private float fDelay;
	private float fElapsed;
	private bool bRunning;
	private bool bStopped;
	private Vector3 vFrom;

	public static void Init(GameObject target) { }

	public static void Stop(GameObject target)
	{
		foreach(iTween tween in target.GetComponents<iTween>())
		{
			tween.bStopped = true;
			Destroy(tween);
		}
	}

	public static void MoveTo(GameObject target, Hashtable args) { Launch(target, false, args); }

	public static void ScaleTo(GameObject target, Hashtable args) { Launch(target, true, args); }

	public static Hashtable Hash(params object[] args)
	{
		Hashtable table = new Hashtable();
		for(int i = 0; i + 1 < args.Length; i += 2)
			table[args[i]] = args[i + 1];
		return table;
	}

	static void Launch(GameObject target, bool bScale, Hashtable args)
	{
		iTween tween = target.AddComponent<iTween>();
		tween.bScale = bScale;
		tween.hArgs = args;
		tween.fDelay = args.ContainsKey("delay") ? (float) args["delay"] : 0f;
	}

	bool IsLocal() { return bScale || (hArgs.ContainsKey("islocal") && (bool) hArgs["islocal"]); }

	Vector3 Current()
	{
		return bScale ? transform.localScale : IsLocal() ? transform.localPosition : transform.position;
	}

	void Apply(Vector3 value)
	{
		if(bScale)
			transform.localScale = value;
		else if(IsLocal())
			transform.localPosition = value;
		else
			transform.position = value;
	}

	void Callback(string key)
	{
		if(hArgs.ContainsKey(key))
			((GameObject) (hArgs[key + "target"] ?? gameObject)).SendMessage((string) hArgs[key]);
	}

	void Update()
	{
		if(bStopped)
			return;
		if(!bRunning)
		{
			fDelay -= Time.deltaTime;
			if(fDelay > 0)
				return;
			// A tween that starts ends the running one of its kind on the same object.
			foreach(iTween other in GetComponents<iTween>())
			{
				if(other != this && other.bRunning && other.bScale == bScale)
				{
					other.bStopped = true;
					Destroy(other);
				}
			}
			bRunning = true;
			vFrom = Current();
			Callback("onstart");
		}

		fElapsed += Time.deltaTime;
		float fTime = hArgs.ContainsKey("time") ? (float) hArgs["time"] : 1f;
		float t = fTime > 0 ? Mathf.Clamp01(fElapsed / fTime) : 1f;
		Vector3 vTo = (Vector3) hArgs[bScale ? "scale" : "position"];
		// With no easetype this stub moves linearly, where iTween's default ease is easeOutExpo.
		Apply(Vector3.LerpUnclamped(vFrom, vTo, Ease(hArgs.ContainsKey("easetype") ? (EaseType) hArgs["easetype"] : EaseType.linear, t)));

		if(t >= 1f)
		{
			bStopped = true;
			Destroy(this);
			Callback("oncomplete");
		}
	}

	static float Ease(EaseType type, float t)
	{
		switch(type)
		{
			case EaseType.easeOutQuart:
				return 1f - Mathf.Pow(1f - t, 4);
			case EaseType.easeInOutCubic:
				return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3) / 2f;
			case EaseType.easeOutElastic:
				return t <= 0f ? 0f : t >= 1f ? 1f : Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
			default:
				return t;
		}
	}
}
