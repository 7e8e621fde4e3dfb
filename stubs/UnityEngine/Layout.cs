// Reads the plain layout files that stand in for Unity's scenes and prefabs. One object a line:
//   path [#Tag] [@x,y,z position] [^x,y,z rotation] [*x,y,z scale] [off] [Component(field=value;...)]...
// A path's parent is listed on an earlier line; "quotes" hold spaces; lines starting with // are
// comments; "< part.txt Parent/Path" builds a shared part under that parent. Written for this
// project; it is not Unity's format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	public static class Layout
	{
		internal sealed class Node
		{
			public List<List<string>> hLines;
		}

		static readonly Dictionary<string, GameObject> hPrefabs = new Dictionary<string, GameObject>();
		static Dictionary<string, Type> hTypes;

		static Node Read(string file) { return new Node { hLines = ReadLines(file, string.Empty) }; }

		// A line "< part.txt Parent/Path" builds that part file's objects under Parent/Path.
		static List<List<string>> ReadLines(string file, string prefix)
		{
			List<List<string>> lines = new List<List<string>>();
			foreach(string line in File.ReadAllLines(Path.Combine(Engine.LayoutFolder, file)).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("//")))
			{
				List<string> tokens = Tokens(line);
				if(tokens[0] == "<")
					lines.AddRange(ReadLines(tokens[1], prefix + tokens[2] + "/"));
				else
				{
					tokens[0] = prefix + tokens[0];
					lines.Add(tokens);
				}
			}
			return lines;
		}

		static List<string> Tokens(string line)
		{
			List<string> tokens = new List<string>();
			StringBuilder token = new StringBuilder();
			bool bQuoted = false;
			int iDepth = 0;
			foreach(char ch in line.Trim() + " ")
			{
				if(ch == '"')
					bQuoted = !bQuoted;
				else if(char.IsWhiteSpace(ch) && !bQuoted && iDepth == 0)
				{
					if(token.Length > 0)
						tokens.Add(token.ToString());
					token.Clear();
				}
				else
				{
					iDepth += ch == '(' && !bQuoted ? 1 : ch == ')' && !bQuoted ? -1 : 0;
					token.Append(ch);
				}
			}
			return tokens;
		}

		internal static void BuildScene(string name) { Build(Read(name + ".txt"), null); }

		internal static GameObject Prefab(string name)
		{
			if(!hPrefabs.TryGetValue(name, out GameObject template))
			{
				template = new GameObject(name, false) { hTemplate = Read(Path.Combine("Prefabs", name + ".txt")) };
				hPrefabs[name] = template;
			}
			return template;
		}

		// Builds the objects of a layout into the scene; the first object is renamed when asked.
		// Scripts of active objects get Awake once everything is built.
		internal static GameObject Build(Node node, string rootName)
		{
			Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
			GameObject first = null;
			foreach(List<string> tokens in node.hLines)
			{
				string path = tokens[0];
				int iSlash = path.LastIndexOf('/');
				GameObject go = new GameObject(iSlash < 0 ? path : path.Substring(iSlash + 1));
				if(first == null && rootName != null)
					go.name = rootName;
				first = first ?? go;
				if(tokens.Any(t => t.StartsWith("RectTransform")))
					ReplaceTransform(go, new RectTransform());
				if(iSlash >= 0)
					go.transform.SetParent(built[path.Substring(0, iSlash)].transform, false);
				built[path] = go;
				foreach(string token in tokens.Skip(1))
					Apply(go, token);
			}
			// An object that starts inactive never gets Awake here, and nothing calls it later.
			// Unity calls Awake when such an object is first activated.
			foreach(GameObject go in built.Values.Where(go => go.activeInHierarchy).ToList())
				foreach(MonoBehaviour b in go.hComponents.OfType<MonoBehaviour>().ToList())
					Engine.Call(b, "Awake");
			return first;
		}

		static void ReplaceTransform(GameObject go, Transform t)
		{
			int index = Engine.hRoots.IndexOf(go.transform);
			go.Attach(t);
			Engine.hRoots[index] = t;
		}

		static void Apply(GameObject go, string token)
		{
			char c = token[0];
			string rest = token.Substring(1);
			if(c == '#')
				go.tag = rest;
			else if(c == '@')
				go.transform.localPosition = (Vector3) Parse(rest, typeof(Vector3));
			else if(c == '^')
				go.transform.localRotation = Quaternion.Euler((Vector3) Parse(rest, typeof(Vector3)));
			else if(c == '*')
				go.transform.localScale = (Vector3) Parse(rest, typeof(Vector3));
			else if(token == "off")
				go.bActive = false;
			else
			{
				int iOpen = token.IndexOf('(');
				string typeName = iOpen < 0 ? token : token.Substring(0, iOpen);
				Component component = typeName == "RectTransform" ? go.transform : go.Attach((Component) Activator.CreateInstance(FindType(typeName)));
				if(iOpen >= 0)
				{
					foreach(string field in token.Substring(iOpen + 1, token.Length - iOpen - 2).Split(';').Where(f => f.Length > 0))
						SetField(component, field.Substring(0, field.IndexOf('=')), field.Substring(field.IndexOf('=') + 1));
				}
			}
		}

		static void SetField(Component component, string name, string value)
		{
			MemberInfo member = component.GetType().GetMember(name, BindingFlags.Instance | BindingFlags.Public).First();
			if(member is FieldInfo field)
				field.SetValue(component, Parse(value, field.FieldType));
			else
				((PropertyInfo) member).SetValue(component, Parse(value, ((PropertyInfo) member).PropertyType));
		}

		static object Parse(string value, Type type)
		{
			float[] f = type == typeof(string) ? null : value.Split(',').Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 0f).ToArray();
			if(type == typeof(Vector3))
				return new Vector3(f[0], f[1], f[2]);
			if(type == typeof(Vector2))
				return new Vector2(f[0], f[1]);
			if(type == typeof(Color))
				return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
			Engine.TryConvert(value, type, out object result);
			return result;
		}

		static Type FindType(string name)
		{
			if(hTypes == null)
			{
				Assembly.Load("Game");
				hTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
					.Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
					.GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
			}
			return hTypes[name];
		}
	}
}
