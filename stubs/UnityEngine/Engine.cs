// Stand-in for the Unity engine's player loop and services (coroutines, WaitForSeconds, Time,
// Debug, SerializeField), plus EngineHost: the one call through which the host runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal float resumeAt;
	}

	public class WaitForSeconds
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute
	{
	}

	public static class Time
	{
		/// <summary>Seconds of game time: the sum of the frames' delta times.</summary>
		public static float time { get; internal set; }
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
		public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
	}

	/// <summary>
	/// The engine's frame, driven by the host: Start before a behaviour's first Update, Update once a
	/// frame, then each coroutine resumed once its wait has passed.
	/// </summary>
	public static class EngineHost
	{
		private static readonly List<Coroutine> coroutines = new List<Coroutine>();

		public static void RunFrame(float deltaTime)
		{
			Time.time += deltaTime;
			List<MonoBehaviour> behaviours = Object.liveComponents.OfType<MonoBehaviour>().ToList();
			foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
			{
				behaviour.started = true;
				behaviour.Invoke("Start");
			}
			foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.destroyed))
			{
				behaviour.Invoke("Update");
			}
			foreach (Coroutine coroutine in coroutines.ToList())
			{
				if (coroutines.Contains(coroutine) && Time.time >= coroutine.resumeAt)
				{
					Step(coroutine);
				}
			}
		}

		/// <summary>Destroys every object, the newest first, as the engine does when the scene unloads.</summary>
		public static void UnloadScene()
		{
			foreach (Component component in Enumerable.Reverse(Object.liveComponents.ToList()))
			{
				Object.Destroy(component.gameObject);
			}
			coroutines.Clear();
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
			coroutines.Add(coroutine);
			// As in the engine, the routine runs up to its first yield at once.
			Step(coroutine);
			return coroutine;
		}

		internal static void StopCoroutine(Coroutine coroutine)
		{
			coroutines.Remove(coroutine);
		}

		internal static void StopCoroutines(MonoBehaviour owner)
		{
			coroutines.RemoveAll(c => c.owner == (object)owner);
		}

		private static void Step(Coroutine coroutine)
		{
			bool more;
			try
			{
				more = coroutine.routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				more = false;
			}
			if (!more)
			{
				coroutines.Remove(coroutine);
				return;
			}
			coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
		}
	}
}
