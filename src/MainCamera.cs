/*
 * Places the camera for the screen aspect, shakes it on request and drives a bloom effect. Start
 * stores the resulting pose in a helper object that LateUpdate treats as the rest position.
 * LateUpdate eases the camera toward that position, or toward it plus Perlin-noise jitter while a
 * shake lasts. Bloom follows a target intensity plus slow noise until a frame-time check disables
 * it.
 */
using UnityEngine;
using System.Collections;
using UnityStandardAssets.ImageEffects;

public class MainCamera : MonoBehaviour {

	public Color shadowColor;

	private Material shadowMaterial;
	private GameObject cameraHelper;
	private float bloomInitIntensity, bloomIntensity;
	private float shakingDuration;
	private float shakingForce;
	private bool bloomEnabled;

	private BloomOptimized bloom;

	void Start() {
		// A screen narrower than 16:9 moves the camera back: a 4:3 screen gives (1.333 - 1.778) *
		// 15, about -6.7 units.
		transform.position = transform.position
			+ transform.forward
			* Mathf.Clamp((Camera.main.aspect - 1.778f) * 15.0f, -50.0f, 0.0f);
		cameraHelper = new GameObject("cameraHelper");
		cameraHelper.transform.position = transform.position;
		cameraHelper.transform.rotation = transform.rotation;

		shakingDuration = 0.0f;
		shakingForce = 20.0f;

		bloom = GetComponent<BloomOptimized>();
		bloomInitIntensity = bloom.intensity;
		bloomIntensity = -5.0f;
		bloomEnabled = true;

		shadowMaterial = GameObject.Find("Brick_Shadow").GetComponent<MeshRenderer>().sharedMaterial;
		shadowMaterial.SetColor("_ShadowColor", shadowColor);
	}

	private void OnSoftShake() {
		shakingDuration = 10.0f;
		shakingForce = 3.0f;
	}

	private void OnHardShake() {
		shakingDuration = 15.0f;
		shakingForce = 13.0f;
	}

	public void OnTurnBloomON() {
		if (bloomEnabled) {
			bloomIntensity = bloomInitIntensity;
			StartCoroutine(OnCheckFPS());
		}
	}

	public void OnTurnBloomOFF() {
		bloomIntensity = -5.0f;
	}

	private IEnumerator OnCheckFPS() {
		yield return new WaitForSeconds(1.0f);

		// A smoothed frame time over 0.055 s fades bloom out. Clearing bloomEnabled also stops
		// LateUpdate and OnTurnBloomON from turning it back on.
		if (Time.smoothDeltaTime > 0.055f) {
			bloomEnabled = false;

			while (bloomIntensity > 0.0f) {
				bloomIntensity -= 2.0f * Time.deltaTime;
				bloom.intensity = bloomIntensity;

				yield return null;
			}

			bloom.enabled = false;
		}
	}

	private void LateUpdate() {
		if (shakingDuration > 0.0f) {
			Vector3 random = new Vector3(
				(Mathf.Clamp(Mathf.PerlinNoise(Time.time * 16.0f, 0.0f), 0.1f, 0.6f) - 0.5f) * 4.0f,
				(Mathf.PerlinNoise(0.0f, Time.time * 8.0f) - 0.50f) *2.0f,
				(Mathf.Clamp(Mathf.PerlinNoise(0.0f, -Time.time * 28.0f), 0.1f, 0.6f) - 0.5f) * 4.0f
				);

			transform.position = Vector3.Lerp(
				transform.position,
				cameraHelper.transform.position + random,
				shakingForce * Time.deltaTime
			);

			// At 65 per second, a soft shake (10) lasts about 0.15 s and a hard one (15) about
			// 0.23 s.
			shakingDuration -= 65.0f * Time.deltaTime;
		}
		else
			transform.position = Vector3.Lerp(transform.position, cameraHelper.transform.position, 13.0f * Time.deltaTime);

		if (bloomEnabled)
			bloom.intensity = bloomIntensity
				+ (Mathf.PerlinNoise(Time.time * 0.3f, 0.0f) - 0.5f) * 0.4f;
	}
}
