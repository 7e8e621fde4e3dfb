// Stand-in for the Unity player loop, and the driver that the host and the tests use: it loads
// scenes from layout files, runs frames of a fixed step, taps handlers, types into the keyboard
// and reads what the screen shows. Written for this project; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
	public static class Engine
	{
		public static readonly string[] Scenes = { "Preloader", "Menu", "Gameplay" };
		public static string LayoutFolder = Path.Combine(AppContext.BaseDirectory, "Layouts");
		public static string PrefsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DemocracyVsFreedom", "prefs.txt");
		public static Action<string> Output = Console.WriteLine;
		public static Action<string> ErrorOutput = Console.Error.WriteLine;
		public static readonly List<string> Reports = new List<string>();
		public static readonly List<string> Errors = new List<string>();

		internal static readonly List<Transform> hRoots = new List<Transform>();
		internal static readonly List<Object> hDestroyQueue = new List<Object>();
		internal static string sPendingLevel;
		internal static bool bQuit;
		static int iFrame;

		public static bool HasQuit { get { return bQuit; } }

		// Scenes loaded so far: a scene loaded at the end of a frame starts in the next one.
		public static int LoadCount { get; private set; }

		public static void Report(string line)
		{
			Reports.Add(line);
			Output(line);
		}

		public static void Error(string line)
		{
			Errors.Add(line);
			ErrorOutput(line);
		}

		// Starts afresh: no objects, time 0, preferences read again from the given file.
		public static void Reset(string prefsFile)
		{
			foreach(Transform root in hRoots)
				MarkDestroyed(root.gameObject);
			hRoots.Clear();
			hDestroyQueue.Clear();
			sPendingLevel = null;
			bQuit = false;
			Reports.Clear();
			Errors.Clear();
			Time.time = Time.deltaTime = Time.smoothDeltaTime = 0;
			TouchScreenKeyboard.hCurrent = null;
			PrefsFile = prefsFile;
			PlayerPrefs.Reload();
		}

		public static void SetScreen(int width, int height, float dpi)
		{
			Screen.width = width;
			Screen.height = height;
			Screen.dpi = dpi;
		}

		public static void SetRandomSeed(int seed) { Random.hRandom = new System.Random(seed); }

		// Unloads every object that is not kept across scenes, then builds the named scene.
		public static void LoadScene(string name)
		{
			// Unloading only marks objects destroyed, so no script gets OnDisable or OnDestroy as
			// it would in Unity.
			foreach(Transform root in hRoots.Where(t => !t.gameObject.bKeep).ToList())
			{
				MarkDestroyed(root.gameObject);
				hRoots.Remove(root);
			}
			Application.loadedLevel = Array.IndexOf(Scenes, name);
			LoadCount++;
			Report("scene loaded: " + name);
			Layout.BuildScene(name);
		}

		/// <summary>
		/// A frame here calls only Start, Update, coroutines and LateUpdate. Unity's loop also
		/// calls FixedUpdate, OnEnable and OnDisable, and none of these ever run.
		/// </summary>
		public static void Step(float deltaTime)
		{
			iFrame++;
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			Time.smoothDeltaTime = Time.smoothDeltaTime == 0 ? deltaTime : Time.smoothDeltaTime + (deltaTime - Time.smoothDeltaTime) * 0.2f;

			List<MonoBehaviour> behaviours = ActiveObjects().SelectMany(go => go.hComponents.OfType<MonoBehaviour>()).ToList();
			foreach(MonoBehaviour b in behaviours.Where(b => !b.bStarted).ToList())
			{
				if(Runs(b))
				{
					b.bStarted = true;
					Call(b, "Start");
				}
			}
			foreach(MonoBehaviour b in behaviours)
			{
				if(b.bStarted && Runs(b))
					Call(b, "Update");
			}
			foreach(MonoBehaviour b in behaviours)
			{
				foreach(Coroutine c in b.hCoroutines.ToList())
				{
					if(b.bDestroyed || !b.gameObject.activeInHierarchy)
						c.bDone = true;
					else if(!c.bDone && c.iFrame != iFrame && Time.time >= c.fWakeTime)
						Advance(c);
				}
				b.hCoroutines.RemoveAll(c => c.bDone);
			}
			foreach(MonoBehaviour b in behaviours)
			{
				if(b.bStarted && Runs(b))
					Call(b, "LateUpdate");
			}

			// Queued objects are only flagged and unlinked, so their scripts never get the
			// OnDestroy that Unity sends.
			foreach(Object target in hDestroyQueue.ToList())
			{
				if(target is GameObject go)
				{
					MarkDestroyed(go);
					go.transform.SiblingList().Remove(go.transform);
				}
				else if(target is Component component)
				{
					component.bDestroyed = true;
					component.gameObject.hComponents.Remove(component);
				}
			}
			hDestroyQueue.Clear();

			if(sPendingLevel != null)
			{
				string level = sPendingLevel;
				sPendingLevel = null;
				LoadScene(level);
			}
		}

		public static void Run(float seconds, float deltaTime = 1f / 30f)
		{
			for(float t = 0; t < seconds - 1e-4f && !bQuit; t += deltaTime)
				Step(deltaTime);
		}

		static bool Runs(MonoBehaviour b) { return !b.bDestroyed && b.enabled && b.gameObject.activeInHierarchy; }

		static void MarkDestroyed(GameObject go)
		{
			go.bDestroyed = true;
			foreach(Component c in go.hComponents)
				c.bDestroyed = true;
			foreach(Transform child in go.transform.hChildren)
				MarkDestroyed(child.gameObject);
		}

		// Every active object, depth first in hierarchy order.
		public static IEnumerable<GameObject> ActiveObjects()
		{
			List<GameObject> found = new List<GameObject>();
			foreach(Transform root in hRoots)
				Collect(root, found);
			return found;
		}

		static void Collect(Transform t, List<GameObject> found)
		{
			if(!t.gameObject.bActive || t.bDestroyed)
				return;
			found.Add(t.gameObject);
			foreach(Transform child in t.hChildren)
				Collect(child, found);
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
		{
			Coroutine c = new Coroutine { hRoutine = routine, sName = name };
			owner.hCoroutines.Add(c);
			Advance(c);
			return c;
		}

		// Runs a coroutine to its next yield: null waits a frame, WaitForSeconds waits game time.
		static void Advance(Coroutine c)
		{
			c.iFrame = iFrame;
			try
			{
				// Only WaitForSeconds sets a wake time. Any other yielded value, such as a nested
				// Coroutine, resumes on the next frame. In Unity, yielding a started coroutine
				// waits until that coroutine ends.
				if(!c.hRoutine.MoveNext())
					c.bDone = true;
				else
					c.fWakeTime = c.hRoutine.Current is WaitForSeconds w ? Time.time + w.fSeconds - 1e-4f : 0;
			}
			catch(Exception e)
			{
				c.bDone = true;
				Error(e.ToString());
			}
		}

		internal static void Call(MonoBehaviour target, string method)
		{
			if(Invoke(target, method, new object[0], out bool _) is IEnumerator routine)
				StartCoroutine(target, routine, null);
		}

		// Delivers a message to every script of the object, private methods included; the overload
		// is chosen by the number of arguments, and a returned IEnumerator runs as a coroutine.
		internal static void Send(GameObject go, string method, object[] args)
		{
			bool bReceived = false;
			foreach(MonoBehaviour b in go.hComponents.OfType<MonoBehaviour>().Where(b => !b.bDestroyed).ToList())
			{
				object result = Invoke(b, method, args, out bool bFound);
				bReceived |= bFound;
				if(result is IEnumerator routine)
					StartCoroutine(b, routine, null);
			}
			if(!bReceived)
				Error("SendMessage " + method + " has no receiver! (" + PathOf(go) + ")");
		}

		internal static object Invoke(MonoBehaviour target, string method, object[] args, out bool bFound)
		{
			bFound = false;
			for(Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				foreach(MethodInfo m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					ParameterInfo[] parameters = m.GetParameters();
					if(m.Name != method || parameters.Length != args.Length)
						continue;
					object[] converted = new object[args.Length];
					bool bFits = true;
					for(int i = 0; i < args.Length && bFits; i++)
						bFits = TryConvert(args[i], parameters[i].ParameterType, out converted[i]);
					if(!bFits)
						continue;
					bFound = true;
					try
					{
						return m.Invoke(target, converted);
					}
					catch(TargetInvocationException e)
					{
						Error(e.InnerException.ToString());
						return null;
					}
				}
			}
			return null;
		}

		internal static bool TryConvert(object value, Type type, out object result)
		{
			result = value;
			if(value == null)
				return !type.IsValueType;
			if(type.IsInstanceOfType(value))
				return true;
			try
			{
				result = type.IsEnum ? Enum.Parse(type, value.ToString()) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				return true;
			}
			catch(Exception e) when(e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
			{
				return false;
			}
		}

		public static string PathOf(GameObject go)
		{
			Transform parent = go.transform.tParent;
			return parent == null ? go.name : PathOf(parent.gameObject) + "/" + go.name;
		}

		// What a UI button does: calls the handler of the active object, with the argument if any.
		public static bool Tap(string objectName, string handler, string argument)
		{
			GameObject go = GameObject.Find(objectName);
			if(go == null)
				return false;
			Send(go, handler, argument == null ? new object[0] : new object[] { argument });
			return true;
		}

		public static bool KeyboardOpen { get { return TouchScreenKeyboard.hCurrent != null && TouchScreenKeyboard.hCurrent.active; } }

		public static bool Type(string text)
		{
			if(KeyboardOpen)
				TouchScreenKeyboard.hCurrent.text = text;
			return KeyboardOpen;
		}

		// Closes the keyboard: with done (enter) or cancelled.
		public static bool CloseKeyboard(bool bDone)
		{
			if(!KeyboardOpen)
				return false;
			TouchScreenKeyboard.hCurrent.done = bDone;
			TouchScreenKeyboard.hCurrent.active = false;
			return true;
		}

		// Every active, enabled text: what the screen shows.
		public static IEnumerable<string> ScreenTexts()
		{
			return ActiveObjects().SelectMany(go => go.GetComponents<Text>()).Where(t => t.enabled && t.text.Length > 0)
				.Select(t => PathOf(t.gameObject) + ": " + t.text.Replace("\n", " | "));
		}

		// An object's texts, images, renderers, groups, camera and bloom, its children's too.
		public static IEnumerable<string> Describe(GameObject go)
		{
			string path = PathOf(go) + (go.activeInHierarchy ? string.Empty : " (inactive)");
			foreach(Component c in go.hComponents)
			{
				if(c is Text text)
					yield return path + " Text" + (text.enabled ? string.Empty : " (disabled)") + " \"" + text.text.Replace("\n", " | ") + "\" " + text.color;
				else if(c is Image image)
					yield return path + " Image" + (image.enabled ? string.Empty : " (disabled)") + " " + image.color + " fill " + image.fillAmount.ToString("0.###", CultureInfo.InvariantCulture) + (image.overrideSprite == null ? string.Empty : " sprite " + image.overrideSprite.name);
				else if(c is MeshRenderer renderer)
					yield return path + " MeshRenderer " + (renderer.enabled ? "shown" : "hidden") + " at " + go.transform.position;
				else if(c is CanvasGroup group)
					yield return path + " CanvasGroup alpha " + group.alpha.ToString("0.###", CultureInfo.InvariantCulture);
				else if(c is Camera camera)
					yield return path + " Camera at " + go.transform.position;
				else if(c is UnityStandardAssets.ImageEffects.BloomOptimized bloom)
					yield return path + " BloomOptimized " + (bloom.enabled ? "on" : "off") + " intensity " + bloom.intensity.ToString("0.###", CultureInfo.InvariantCulture);
			}
			foreach(Transform child in go.transform.hChildren)
				foreach(string line in Describe(child.gameObject))
					yield return line;
		}
	}
}
