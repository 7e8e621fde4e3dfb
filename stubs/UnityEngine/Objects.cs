// Stand-in for the Unity engine's object model (GameObject, components, transforms, coroutines).
// Written for this project from what its scripts call; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		static int iNextId;
		readonly int iId = ++iNextId;
		internal bool bDestroyed;
		public string name = string.Empty;

		public int GetInstanceID() { return iId; }
		public override string ToString() { return name; }
		public override bool Equals(object other) { return other is Object o ? this == o : other == null && this == null; }
		public override int GetHashCode() { return iId; }

		// A destroyed object compares equal to null, as in Unity.
		public static bool operator ==(Object a, Object b)
		{
			bool bANull = a is null || a.bDestroyed, bBNull = b is null || b.bDestroyed;
			if(bANull || bBNull)
				return bANull && bBNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		/// <summary>
		/// Only a GameObject that carries a layout template, as made by Layout.Prefab, can be
		/// copied. A component fails the cast, and a scene object has no template, so both throw
		/// here. Unity can copy any object, including components and scene objects.
		/// </summary>
		public static Object Instantiate(Object original)
		{
			GameObject template = (GameObject) original;
			return Layout.Build(template.hTemplate, template.name + "(Clone)");
		}

		public static void Destroy(Object target) { Engine.hDestroyQueue.Add(target); }

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? ((Component) target).gameObject;
			go.bKeep = true;
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return Engine.ActiveObjects().SelectMany(go => go.hComponents).OfType<T>().FirstOrDefault(c => c != null);
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> hComponents = new List<Component>();
		internal bool bActive = true;
		internal bool bKeep;
		internal Layout.Node hTemplate;
		/// <summary>
		/// Any string is accepted as a tag, whereas Unity throws when a tag that is not defined is
		/// assigned.
		/// </summary>
		public string tag = "Untagged";

		public Transform transform { get { return (Transform) hComponents[0]; } }

		public GameObject(string name) : this(name, true) { }

		internal GameObject(string name, bool bInScene)
		{
			this.name = name;
			Attach(new Transform());
			if(bInScene)
				Engine.hRoots.Add(transform);
		}

		internal Component Attach(Component component)
		{
			component.gameObject = this;
			component.name = name;
			if(component is Transform && hComponents.Count > 0)
				hComponents[0] = component;
			else
				hComponents.Add(component);
			return component;
		}

		public bool activeSelf { get { return bActive; } }
		public bool activeInHierarchy { get { return bActive && !bDestroyed && (transform.tParent == null || transform.tParent.gameObject.activeInHierarchy); } }

		/// <summary>
		/// Only the flag changes. No OnEnable or OnDisable is sent. An object built inactive never
		/// gets Awake when first activated, though Unity would run it then.
		/// </summary>
		public void SetActive(bool value) { bActive = value; }

		public T GetComponent<T>() where T : Component { return hComponents.OfType<T>().FirstOrDefault(c => !c.bDestroyed); }
		public T[] GetComponents<T>() where T : Component { return hComponents.OfType<T>().Where(c => !c.bDestroyed).ToArray(); }

		// The object itself first, then its active children depth first; inactive objects are skipped.
		public T GetComponentInChildren<T>() where T : Component
		{
			if(!activeInHierarchy)
				return null;
			T found = GetComponent<T>();
			foreach(Transform child in transform.hChildren)
			{
				if(found != null)
					break;
				found = child.gameObject.GetComponentInChildren<T>();
			}
			return found;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = (T) Attach(new T());
			if(component is MonoBehaviour behaviour && activeInHierarchy)
				Engine.Call(behaviour, "Awake");
			return component;
		}

		public void SendMessage(string methodName) { Engine.Send(this, methodName, new object[0]); }
		public void SendMessage(string methodName, object value) { Engine.Send(this, methodName, new[] { value }); }

		// Active objects only; a name with '/' is matched as a path from its last part upward.
		public static GameObject Find(string name)
		{
			string[] parts = name.Trim('/').Split('/');
			return Engine.ActiveObjects().FirstOrDefault(go => Matches(go.transform, parts, parts.Length - 1));
		}

		static bool Matches(Transform t, string[] parts, int n)
		{
			if(t == null || t.gameObject.name != parts[n])
				return false;
			return n == 0 || Matches(t.tParent, parts, n - 1);
		}

		/// <summary>
		/// A tag that is not defined gives an empty array here, unlike Unity, which throws.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			return Engine.ActiveObjects().Where(go => go.tag == tag).ToArray();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
		public T[] GetComponents<T>() where T : Component { return gameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>() where T : Component { return gameObject.GetComponentInChildren<T>(); }
		public void SendMessage(string methodName) { gameObject.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { gameObject.SendMessage(methodName, value); }
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public sealed class Coroutine
	{
		internal IEnumerator hRoutine;
		internal string sName;
		internal float fWakeTime;
		internal int iFrame;
		internal bool bDone;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool bStarted;
		internal readonly List<Coroutine> hCoroutines = new List<Coroutine>();

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine, null); }
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, new object[0]); }
		public Coroutine StartCoroutine(string methodName, object value) { return StartCoroutine(methodName, new[] { value }); }

		Coroutine StartCoroutine(string methodName, object[] args)
		{
			object routine = Engine.Invoke(this, methodName, args, out bool bFound);
			if(!bFound)
				Engine.Error("Coroutine '" + methodName + "' couldn't be started on " + GetType().Name);
			return routine is IEnumerator e ? Engine.StartCoroutine(this, e, methodName) : null;
		}

		public void StopCoroutine(string methodName)
		{
			foreach(Coroutine c in hCoroutines.Where(c => c.sName == methodName))
				c.bDone = true;
		}

		public void StopAllCoroutines()
		{
			foreach(Coroutine c in hCoroutines)
				c.bDone = true;
		}

		public static void print(object message) { Engine.Report(message == null ? "Null" : message.ToString()); }
	}

	public struct Rect
	{
		public float width, height;
		/// <summary>
		/// The x and y arguments are dropped, unlike Unity's Rect, which keeps the position.
		/// </summary>
		public Rect(float x, float y, float width, float height) { this.width = width; this.height = height; }
	}

	public class Transform : Component
	{
		internal Transform tParent;
		internal readonly List<Transform> hChildren = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent { get { return tParent; } }
		public int childCount { get { return hChildren.Count; } }
		public Transform GetChild(int index) { return hChildren[index]; }

		public Vector3 position
		{
			get { return tParent == null ? localPosition : tParent.TransformPoint(localPosition); }
			set { localPosition = tParent == null ? value : tParent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return tParent == null ? localRotation : tParent.rotation * localRotation; }
			set { localRotation = tParent == null ? value : Quaternion.Inverse(tParent.rotation) * value; }
		}

		public Vector3 lossyScale { get { return tParent == null ? localScale : Vector3.Scale(tParent.lossyScale, localScale); } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }

		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
			return tParent == null ? p : tParent.TransformPoint(p);
		}

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 p = tParent == null ? point : tParent.InverseTransformPoint(point);
			return Vector3.Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
		}

		public void SetParent(Transform parent) { SetParent(parent, true); }

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			Vector3 vPosition = position, vScale = lossyScale;
			Quaternion qRotation = rotation;
			SiblingList().Remove(this);
			tParent = parent;
			SiblingList().Add(this);
			if(worldPositionStays)
			{
				position = vPosition;
				rotation = qRotation;
				localScale = parent == null ? vScale : Vector3.Divide(vScale, parent.lossyScale);
			}
		}

		internal List<Transform> SiblingList() { return tParent != null ? tParent.hChildren : Engine.hRoots; }

		public void SetSiblingIndex(int index)
		{
			List<Transform> siblings = SiblingList();
			siblings.Remove(this);
			siblings.Insert(Math.Min(index, siblings.Count), this);
		}

		public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

		// Children by path, inactive ones included.
		public Transform Find(string path)
		{
			Transform t = this;
			foreach(string part in path.Split('/'))
			{
				t = t.hChildren.FirstOrDefault(c => c.gameObject.name == part && !c.bDestroyed);
				if(t == null)
					return null;
			}
			return t;
		}

		public Transform FindChild(string path) { return Find(path); }
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta;
		/// <summary>
		/// The size is always sizeDelta. Unity derives rect from the anchors and the parent's size,
		/// so it matches sizeDelta only when the anchors meet.
		/// </summary>
		public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
	}
}
