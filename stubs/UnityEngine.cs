// Stand-in for the Unity engine: only what the plug-in and the example host call. Nothing is drawn
// and there is no frame loop, but the hierarchy, cloning and the transform math are real, because
// the ramp geometry rests on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

public class Object
{
	private bool _destroyed;

	public virtual string name { get; set; }
	public HideFlags hideFlags { get; set; }

	/// <summary>As in the engine, a destroyed object compares equal to null.</summary>
	public static bool operator ==(Object a, Object b)
	{
		bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
		return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
	}

	public static bool operator !=(Object a, Object b) => !(a == b);
	/// <summary>
	/// Plain reference equality: a destroyed object does not Equals(null) here, while Unity's
	/// Equals gives the same answer as its == operator.
	/// </summary>
	public override bool Equals(object other) => base.Equals(other);
	public override int GetHashCode() => base.GetHashCode();

	/// <summary>Clones the whole hierarchy; references into it are pointed at the copies.</summary>
	public static GameObject Instantiate(GameObject original, Transform parent = null)
	{
		var map = new Dictionary<Object, Object>();
		GameObject clone = CloneTree(original, map);
		clone.name = original.name + "(Clone)";
		// Every instance field declared in a component's own classes is copied, private ones and
		// auto-property backing fields too, while Unity copies only serialized fields and leaves
		// the rest at their defaults.
		foreach (var (source, copy) in map.Where(p => p.Key is Component && p.Key is not Transform))
			for (Type t = source.GetType(); t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (t != typeof(MonoBehaviour))
						f.SetValue(copy, Remap(f.GetValue(source), map));
		if (parent != null)
			clone.transform.SetParent(parent, false);
		if (clone.activeInHierarchy)
			clone.Wake();
		return clone;
	}

	private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
	{
		var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, hideFlags = source.hideFlags };
		copy.activeSelf = source.activeSelf;
		map[source] = copy;
		map[source.transform] = copy.transform;
		copy.transform.localPosition = source.transform.localPosition;
		copy.transform.localRotation = source.transform.localRotation;
		copy.transform.localScale = source.transform.localScale;
		foreach (var c in source.components.Where(c => c is not Transform))
			map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
		foreach (var child in source.transform.children)
			CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
		return copy;
	}

	private static object Remap(object value, Dictionary<Object, Object> map)
	{
		if (value is Object o)
			return map.TryGetValue(o, out var copy) ? copy : o;
		if (value is Array array)
		{
			var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
			for (int i = 0; i < array.Length; i++)
				copy.SetValue(Remap(array.GetValue(i), map), i);
			return copy;
		}
		if (value is IList list && value.GetType().IsGenericType)
		{
			var copy = (IList)Activator.CreateInstance(value.GetType());
			foreach (var item in list)
				copy.Add(Remap(item, map));
			return copy;
		}
		// Any other reference, such as a dictionary or a plain class object, ends up shared by
		// original and copy; Unity deep-copies a serializable class and leaves an unserialized
		// field at its default.
		return value;
	}

	/// <summary>There are no frames here, so nothing waits for the end of one.</summary>
	public static void Destroy(Object obj) => DestroyImmediate(obj);

	public static void DestroyImmediate(Object obj)
	{
		if (obj == null)
			return;
		if (obj is GameObject go)
		{
			go.transform.SetParent(null, false);
			go.Teardown();
			return;
		}
		if (obj is Component c)
		{
			c.gameObject.components.Remove(c);
			(c as MonoBehaviour)?.Call("OnDestroy");
		}
		obj._destroyed = true;
	}

	internal void MarkDestroyed() => _destroyed = true;
}

public class GameObject : Object
{
	internal readonly List<Component> components = new List<Component>();

	public GameObject(string name)
	{
		this.name = name;
		Attach(new Transform());
	}

	public Transform transform => (Transform)components[0];
	public string tag { get; set; } = "Untagged";
	public int layer { get; set; }
	public bool activeSelf { get; internal set; } = true;
	public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

	public bool CompareTag(string tag) => this.tag == tag;

	/// <summary>
	/// No OnEnable or OnDisable is sent here; Unity sends them whenever the object's active state
	/// changes.
	/// </summary>
	public void SetActive(bool value)
	{
		activeSelf = value;
		if (activeInHierarchy)
			Wake();
	}

	public T AddComponent<T>() where T : Component
	{
		var c = Attach((T)Activator.CreateInstance(typeof(T), true));
		if (activeInHierarchy)
			(c as MonoBehaviour)?.Wake();
		return c;
	}

	internal T Attach<T>(T c) where T : Component
	{
		c.gameObject = this;
		components.Add(c);
		return c;
	}

	public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

	public T[] GetComponentsInChildren<T>(bool includeInactive = false)
	{
		var found = new List<T>();
		Collect(this, includeInactive, found);
		return found.ToArray();
	}

	private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
	{
		if (!includeInactive && !go.activeInHierarchy)
			return;
		found.AddRange(go.components.OfType<T>());
		foreach (var child in go.transform.children)
			Collect(child.gameObject, includeInactive, found);
	}

	/// <summary>Awake runs once per behaviour, when its object is first active.</summary>
	internal void Wake()
	{
		foreach (var b in components.OfType<MonoBehaviour>().ToList())
			b.Wake();
		foreach (var child in transform.children.ToList())
			if (child.gameObject.activeSelf)
				child.gameObject.Wake();
	}

	internal void Teardown()
	{
		foreach (var child in transform.children.ToList())
			child.gameObject.Teardown();
		foreach (var c in components)
		{
			(c as MonoBehaviour)?.Call("OnDestroy");
			c.MarkDestroyed();
		}
		MarkDestroyed();
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public override string name { get => gameObject.name; set => gameObject.name = value; }

	public bool CompareTag(string tag) => gameObject.CompareTag(tag);
	public T GetComponent<T>() => gameObject.GetComponent<T>();
	public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

	/// <summary>
	/// Components on inactive objects are found too; Unity's parameterless GetComponentInParent
	/// skips inactive objects.
	/// </summary>
	public T GetComponentInParent<T>()
	{
		for (Transform t = transform; t != null; t = t.parent)
		{
			T found = t.GetComponent<T>();
			if (found != null)
				return found;
		}
		return default;
	}
}

public class Behaviour : Component
{
	/// <summary>
	/// A plain field: changing it sends no OnEnable or OnDisable, which Unity's enabled property
	/// does.
	/// </summary>
	public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
	private bool _awoken;

	internal void Wake()
	{
		if (_awoken)
			return;
		_awoken = true;
		Call("Awake");
	}

	internal void Call(string message)
	{
		if (message == "OnDestroy" && !_awoken)
			return;
		for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
		{
			var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
			if (m != null)
			{
				m.Invoke(this, null);
				return;
			}
		}
	}
}

public class Transform : Component
{
	internal readonly List<Transform> children = new List<Transform>();

	public Transform parent { get; private set; }
	public Vector3 localPosition { get; set; }
	public Quaternion localRotation { get; set; } = Quaternion.identity;
	public Vector3 localScale { get; set; } = Vector3.one;
	public int childCount => children.Count;

	public Vector3 position
	{
		get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
		set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
	}

	public Quaternion rotation
	{
		get => parent != null ? parent.rotation * localRotation : localRotation;
		set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
	}

	public Transform GetChild(int index) => children[index];
	/// <summary>
	/// Only a direct child's own name matches; Unity's Find also takes a path such as "a/b" through
	/// grandchildren.
	/// </summary>
	public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

	public bool IsChildOf(Transform other)
	{
		for (Transform t = this; t != null; t = t.parent)
			if (t == other)
				return true;
		return false;
	}

	public void SetParent(Transform newParent, bool worldPositionStays)
	{
		Vector3 worldPosition = position;
		Quaternion worldRotation = rotation;
		parent?.children.Remove(this);
		parent = newParent;
		newParent?.children.Add(this);
		// Only position and rotation keep their world values; Unity also adjusts localScale so the
		// world scale holds.
		if (worldPositionStays)
			SetPositionAndRotation(worldPosition, worldRotation);
	}

	public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
	{
		this.position = position;
		this.rotation = rotation;
	}

	private Vector3 TransformPoint(Vector3 point)
	{
		Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
		return parent != null ? parent.TransformPoint(p) : p;
	}

	public Vector3 InverseTransformPoint(Vector3 point)
	{
		Vector3 p = (parent != null ? parent.InverseTransformPoint(point) : point) - localPosition;
		p = Quaternion.Inverse(localRotation) * p;
		return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
	}
}

public struct Vector2
{
	public float x, y;
	public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

	public static Vector3 zero => new Vector3(0f, 0f, 0f);
	public static Vector3 one => new Vector3(1f, 1f, 1f);

	public float this[int index]
	{
		get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException();
		set
		{
			if (index == 0) x = value;
			else if (index == 1) y = value;
			else if (index == 2) z = value;
			else throw new IndexOutOfRangeException();
		}
	}

	public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
	public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

	public static float Distance(Vector3 a, Vector3 b)
	{
		Vector3 d = a - b;
		return Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
	}

	public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Quaternion
{
	public float x, y, z, w;

	public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

	public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

	/// <summary>The engine's order: Z first, then X, then Y.</summary>
	public static Quaternion Euler(float x, float y, float z)
	{
		Quaternion About(float degrees, float ax, float ay, float az)
		{
			float half = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(half);
			return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
		}
		return About(y, 0f, 1f, 0f) * About(x, 1f, 0f, 0f) * About(z, 0f, 0f, 1f);
	}

	public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

	public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
		return new Vector3(r.x, r.y, r.z);
	}
}

public static class Mathf
{
	public const float Rad2Deg = 180f / MathF.PI;
	public const float Deg2Rad = MathF.PI / 180f;

	public static float Atan2(float y, float x) => MathF.Atan2(y, x);
	public static float Sqrt(float f) => MathF.Sqrt(f);
	public static float Abs(float f) => MathF.Abs(f);
	public static int Max(int a, int b) => Math.Max(a, b);
	public static float Max(float a, float b) => MathF.Max(a, b);
	public static int Min(int a, int b) => Math.Min(a, b);
	public static int RoundToInt(float f) => (int)MathF.Round(f);
}

public struct Bounds
{
	public Vector3 center, size;
	public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
	public Vector3 extents => size * 0.5f;
}

public struct Rect
{
	public float x, y, width, height;
	public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public class Mesh : Object
{
	public Bounds bounds { get; set; }
}

public class Shader : Object
{
	/// <summary>
	/// Any name gives a new shader here; Unity returns null for a shader it cannot find.
	/// </summary>
	public static Shader Find(string name) => new Shader { name = name };
}

public class Material : Object
{
	public Material(Shader shader) { this.shader = shader; }
	public Shader shader { get; set; }
}

public class MaterialPropertyBlock { }

public class MeshFilter : Component
{
	public Mesh sharedMesh;
}

public class Renderer : Component
{
	public bool enabled = true;
	public Material[] sharedMaterials = new Material[0];

	/// <summary>Nothing is drawn here, so per-renderer overrides have nothing to change.</summary>
	public void SetPropertyBlock(MaterialPropertyBlock properties) { }
}

public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer { }
public class LODGroup : Component { }

public class PhysicsMaterial : Object
{
	public PhysicsMaterial(string name) { this.name = name; }
	public float dynamicFriction, staticFriction, bounciness;
	public PhysicsMaterialCombine frictionCombine, bounceCombine;
}

public class Collider : Component
{
	public bool isTrigger;
	public PhysicsMaterial material;
}

public class BoxCollider : Collider
{
	public Vector3 center;
	public Vector3 size = Vector3.one;
}

public class Texture2D : Object
{
	/// <summary>
	/// Format and mipChain are ignored, and no pixel data is stored.
	/// </summary>
	public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
	public int width { get; private set; }
	public int height { get; private set; }
	public FilterMode filterMode { get; set; }
	public TextureWrapMode wrapMode { get; set; }

	/// <summary>Takes the size from a PNG's header; false for anything that is not a PNG.</summary>
	public bool LoadImage(byte[] data)
	{
		// Unity's LoadImage also accepts JPG data, which gives false here.
		byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
		if (data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
			return false;
		width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
		height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
		return true;
	}
}

public class Sprite : Object
{
	public Texture2D texture { get; private set; }
	public Rect rect { get; private set; }

	/// <summary>
	/// Pivot and pixels per unit are dropped; Unity's sprite keeps them as pivot and pixelsPerUnit.
	/// </summary>
	public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
		new Sprite { texture = texture, rect = rect };
}
