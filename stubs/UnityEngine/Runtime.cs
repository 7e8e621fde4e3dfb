// Stand-in for Unity's runtime services: time, screen, application, player preferences, the
// touch keyboard, resources, the camera, renderers and audio. Written for this project from what
// its scripts call; it is not Unity's code. Art and sound are blank placeholders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static float smoothDeltaTime { get; internal set; }
	}

	public static class Screen
	{
		public static int width { get; internal set; } = 1280;
		public static int height { get; internal set; } = 720;
		public static float dpi { get; internal set; } = 0;
	}

	public sealed class WaitForSeconds
	{
		internal readonly float fSeconds;
		public WaitForSeconds(float seconds) { fSeconds = seconds; }
	}

	public static class Application
	{
		public static int loadedLevel { get; internal set; }
		public static void LoadLevel(string name) { Engine.sPendingLevel = name; }

		public static void Quit()
		{
			PlayerPrefs.Save();
			Engine.bQuit = true;
			Engine.Report("application quit");
		}

		/// <summary>
		/// Only reports the address here; Unity hands it to the system to open.
		/// </summary>
		public static void OpenURL(string url) { Engine.Report("open URL: " + url); }
	}

	// Kept in a file (Engine.PrefsFile), one "key<TAB>i|s<TAB>value" a line.
	public static class PlayerPrefs
	{
		static Dictionary<string, object> hValues;

		static Dictionary<string, object> Values()
		{
			if(hValues == null)
			{
				hValues = new Dictionary<string, object>();
				if(File.Exists(Engine.PrefsFile))
				{
					foreach(string line in File.ReadAllLines(Engine.PrefsFile))
					{
						string[] parts = line.Split('\t');
						if(parts.Length == 3)
							hValues[parts[0]] = parts[1] == "i" ? int.Parse(parts[2], CultureInfo.InvariantCulture) : (object) parts[2];
					}
				}
			}
			return hValues;
		}

		internal static void Reload() { hValues = null; }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Values().TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
		public static void SetInt(string key, int value) { Values()[key] = value; }
		public static string GetString(string key) { return GetString(key, string.Empty); }
		public static string GetString(string key, string defaultValue) { return Values().TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
		public static void SetString(string key, string value) { Values()[key] = value; }

		public static void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Engine.PrefsFile)));
			File.WriteAllLines(Engine.PrefsFile, Values().Select(kv => kv.Key + "\t" + (kv.Value is int ? "i" : "s") + "\t" + kv.Value));
		}
	}

	public enum TouchScreenKeyboardType { Default, ASCIICapable }

	// The host and the tests type into the open keyboard through Engine.
	public sealed class TouchScreenKeyboard
	{
		internal static TouchScreenKeyboard hCurrent;
		public string text = string.Empty;
		public bool active { get; internal set; } = true;
		public bool done { get; internal set; }

		/// <summary>
		/// Every argument but text is ignored here, where Unity uses them to choose the keyboard's
		/// type and its secure, multiline and autocorrection modes.
		/// </summary>
		public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert)
		{
			hCurrent = new TouchScreenKeyboard { text = text };
			return hCurrent;
		}
	}

	public sealed class Sprite : Object { }

	public sealed class AudioClip : Object { }

	public static class Resources
	{
		// Blank placeholder art: each sheet and how many sprites it holds.
		static readonly Dictionary<string, int> hSpriteSheets = new Dictionary<string, int> { { "Textures/Ranks01", 10 } };

		public static Object Load(string path, Type systemTypeInstance)
		{
			// Any path gives a new blank clip here, where Unity returns null when no clip exists
			// at the path.
			if(systemTypeInstance == typeof(AudioClip))
				return new AudioClip { name = Path.GetFileName(path) };
			return Layout.Prefab(path);
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			int count = hSpriteSheets.TryGetValue(path, out int n) ? n : 0;
			return Enumerable.Range(0, count).Select(i => (T) (Object) new Sprite { name = Path.GetFileName(path) + "_" + i }).ToArray();
		}
	}

	public sealed class Material : Object
	{
		internal readonly Dictionary<string, Color> hColors = new Dictionary<string, Color>();
		public void SetColor(string propertyName, Color color) { hColors[propertyName] = color; }
	}

	public class MeshRenderer : Behaviour
	{
		public Material sharedMaterial = new Material();
	}

	// A perspective camera looking along its transform's forward (+z), field of view vertical.
	public class Camera : Behaviour
	{
		public float fieldOfView = 60f;

		public static Camera main
		{
			get { return GameObject.FindGameObjectsWithTag("MainCamera").Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null); }
		}

		public float aspect { get { return Screen.width / (float) Screen.height; } }

		float HalfHeight() { return (float) Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float h = HalfHeight();
			return new Vector3(local.x / (local.z * h * aspect) * 0.5f + 0.5f, local.y / (local.z * h) * 0.5f + 0.5f, local.z);
		}

		public Ray ViewportPointToRay(Vector3 position)
		{
			float h = HalfHeight();
			Vector3 direction = new Vector3((position.x * 2 - 1) * h * aspect, (position.y * 2 - 1) * h, 1);
			return new Ray(transform.position, transform.rotation * direction);
		}
	}

	// The device stand-in: playing a blank clip prints its name.
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public float volume = 1f;
		/// <summary>
		/// Set by Play and cleared only by Stop here; in Unity it turns false when a non-looping
		/// clip finishes.
		/// </summary>
		public bool isPlaying { get; private set; }

		public void Play()
		{
			isPlaying = true;
			Engine.Report("sound: " + clip.name + (loop ? " (loop)" : string.Empty));
		}

		public void Stop()
		{
			if(isPlaying)
				Engine.Report("sound stopped: " + clip.name);
			isPlaying = false;
		}

		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			Engine.Report("sound: " + clip.name + (volumeScale != 1f ? " at volume " + volumeScale.ToString(CultureInfo.InvariantCulture) : string.Empty));
		}

		public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
		{
			// Only reports here; Unity creates a temporary object at the position that plays the
			// clip and then removes itself.
			Engine.Report("sound: " + clip.name + " at " + position);
		}
	}
}

namespace UnityEngine.UI
{
	public class Graphic : Behaviour
	{
		public Color color = Color.white;
	}

	public class Text : Graphic
	{
		public string text = string.Empty;
	}

	public class Image : Graphic
	{
		public float fillAmount = 1f;
		public Sprite overrideSprite;
	}

	public class ScrollRect : Behaviour
	{
		public float verticalNormalizedPosition = 1f;
	}

	public class Shadow : Behaviour { }

	public class CanvasGroup : Component
	{
		public float alpha = 1f;
	}
}

namespace UnityStandardAssets.ImageEffects
{
	public class BloomOptimized : UnityEngine.Behaviour
	{
		public float intensity = 0.75f;
	}
}
