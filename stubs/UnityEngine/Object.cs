// Stand-in for the Unity engine's object model (UnityEngine.Object, Component, MonoBehaviour,
// GameObject, Transform): the life cycle and scene graph that the scripts in src/ rely on, no more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }
		internal bool destroyed;

		// Every live component, in the order it was added; FindObjectOfType searches it.
		internal static readonly List<Component> liveComponents = new List<Component>();

		public static T FindObjectOfType<T>() where T : Object
		{
			return liveComponents.OfType<T>().FirstOrDefault(c => !c.destroyed);
		}

		/// <summary>Copies a GameObject with its transform pose and name; its components are not cloned.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			if (original is GameObject gameObject)
			{
				GameObject copy = new GameObject(gameObject.name + "(Clone)");
				copy.transform.localPosition = gameObject.transform.localPosition;
				copy.transform.localRotation = gameObject.transform.localRotation;
				return copy as T;
			}
			throw new NotSupportedException("Instantiate supports GameObjects only");
		}

		public static void Destroy(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			if (obj is GameObject gameObject)
			{
				foreach (Transform child in gameObject.transform.children.ToList())
				{
					Destroy(child.gameObject);
				}
				gameObject.transform.parent = null;
				foreach (Component component in gameObject.components.ToList())
				{
					Destroy(component);
				}
				gameObject.destroyed = true;
			}
			else if (obj is Component component)
			{
				component.destroyed = true;
				liveComponents.Remove(component);
				if (component is MonoBehaviour behaviour)
				{
					EngineHost.StopCoroutines(behaviour);
					behaviour.Invoke("OnDestroy");
				}
			}
		}

		// As in the engine, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.destroyed;
			bool bNull = b is null || b.destroyed;
			if (aNull || bNull)
			{
				return aNull && bNull;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) => !(a == b);

		public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

		public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

		public override int GetHashCode() => base.GetHashCode();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return EngineHost.StartCoroutine(this, routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			EngineHost.StopCoroutine(routine);
		}

		/// <summary>
		/// Calls a message method (Awake, Start, Update, OnDestroy) by name, private ones included. As in
		/// the engine, an exception it throws is logged and the frame goes on.
		/// </summary>
		internal void Invoke(string message)
		{
			for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
			{
				MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (method != null)
				{
					try
					{
						method.Invoke(this, null);
					}
					catch (TargetInvocationException e)
					{
						Debug.LogError(e.InnerException);
					}
					return;
				}
			}
		}
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }
		public string tag { get; set; } = "Untagged";

		public GameObject() : this("GameObject")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			components.Add(transform);
		}

		public T AddComponent<T>() where T : Component
		{
			T component = (T)Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			liveComponents.Add(component);
			if (component is MonoBehaviour behaviour)
			{
				behaviour.Invoke("Awake");
			}
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault(c => !c.destroyed);
		}
	}

	/// <summary>A node of the scene graph: local pose relative to its parent, world pose derived from it (no scale).</summary>
	public class Transform : Component
	{
		private Transform _parent;
		internal readonly List<Transform> children = new List<Transform>();

		public Vector3 localPosition { get; set; } = Vector3.zero;
		public Quaternion localRotation { get; set; } = Quaternion.identity;

		/// <summary>Setting the parent keeps the world pose, as the engine's parent setter does.</summary>
		public Transform parent
		{
			get => _parent;
			set
			{
				Vector3 worldPosition = position;
				Quaternion worldRotation = rotation;
				_parent?.children.Remove(this);
				_parent = value;
				_parent?.children.Add(this);
				position = worldPosition;
				rotation = worldRotation;
			}
		}

		public Vector3 position
		{
			get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
			set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
		}

		public Quaternion rotation
		{
			get => _parent == null ? localRotation : _parent.rotation * localRotation;
			set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
		}
	}
}
