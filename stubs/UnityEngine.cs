// Stand-in of the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Networking), written from the
// plug-in's calls: objects, components and their parent/child look-ups; no rendering and no layout.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		public virtual string name { get; set; }

		/// <summary>
		/// Only a null reference converts to false here; Unity also gives false for an object that
		/// has been destroyed.
		/// </summary>
		public static implicit operator bool(Object obj) => obj is not null;
	}

	public class ScriptableObject : Object
	{
	}

	public class GameObject : Object
	{
		public readonly Transform transform;
		public bool activeSelf = true;
		internal readonly List<Component> components = new();

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			// Of the listed types only RectTransform is looked at, to choose the transform; Unity
			// would also add every other listed component, which this stub ignores.
			transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
			Attach(transform);
		}

		public void SetActive(bool value) => activeSelf = value;

		public T AddComponent<T>() where T : Component, new() => Attach(new T());

		private T Attach<T>(T component) where T : Component
		{
			component.gameObject = this;
			components.Add(component);
			return component;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;

		public Transform transform => gameObject.transform;

		public override string name { get => gameObject.name; set => gameObject.name = value; }

		// Itself, then up the parents
		public T GetComponentInParent<T>() where T : class
		{
			for (var node = transform; node; node = node.parent)
			{
				var found = node.gameObject.components.OfType<T>().FirstOrDefault();
				if (found != null) return found;
			}
			return null;
		}

		// Itself, then down the children, depth first
		public T GetComponentInChildren<T>(bool includeInactive) where T : class
		{
			if (!includeInactive && !gameObject.activeSelf) return null;
			var found = gameObject.components.OfType<T>().FirstOrDefault();
			foreach (var child in transform.children)
			{
				found ??= child.GetComponentInChildren<T>(includeInactive);
			}
			return found;
		}
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Transform : Component
	{
		public Vector3 position;
		public Transform parent;
		internal readonly List<Transform> children = new();

		public void SetParent(Transform newParent)
		{
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}
	}

	public class RectTransform : Transform
	{
		public Rect rect;
	}

	public struct Rect
	{
		public float width;
		public float height;
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;
	}

	public struct Quaternion
	{
		public static Quaternion identity => new();
	}

	public class RectOffset
	{
		public int left;
		public int right;

		public int horizontal => left + right;
	}

	public static class Mathf
	{
		public static int CeilToInt(float value) => (int)Math.Ceiling(value);
		public static int FloorToInt(float value) => (int)Math.Floor(value);
		public static int Min(int a, int b) => Math.Min(a, b);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static int Max(int a, int b) => Math.Max(a, b);
	}
}

namespace UnityEngine.UI
{
	public class GridLayoutGroup : MonoBehaviour
	{
		public enum Constraint
		{
			Flexible,
			FixedColumnCount,
		}

		public Vector2 cellSize;
		public Vector2 spacing;
		public RectOffset padding = new();
		public Constraint constraint;
		public int constraintCount;
	}

	public class ScrollRect : MonoBehaviour
	{
		public enum ScrollbarVisibility
		{
			Permanent,
			AutoHide,
		}

		public RectTransform viewport;
		public Scrollbar verticalScrollbar;
		public ScrollbarVisibility verticalScrollbarVisibility;
	}

	public class Scrollbar : MonoBehaviour
	{
	}

	public class RectMask2D : MonoBehaviour
	{
		public RectTransform rectTransform => transform as RectTransform;
	}

	public class Mask : MonoBehaviour
	{
		public RectTransform rectTransform => transform as RectTransform;
	}

	public static class LayoutRebuilder
	{
		// Layout is the engine's: nothing to rebuild here
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
		}
	}
}

namespace UnityEngine.Networking
{
	public static class NetworkServer
	{
		public static bool active;
	}
}
