using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalveVio.Bottango.Articulation
{
	/// <summary>
	/// A key point of a track: a time in ms and a signal value.
	/// </summary>
	public class Keyframe
	{
		public long timeMS;
		public float value;

		public Keyframe(long timeMS, float value)
		{
			this.timeMS = timeMS;
			this.value = value;
		}
	}

	/// <summary>
	/// A track of an animation clip: its keyframes, in time order, and the curves they make.
	/// </summary>
	public abstract class BotAnimationTrack
	{
		public readonly List<Keyframe> keyframes = new List<Keyframe>();

		protected BotAnimationTrack()
		{
		}

		public int GetKeyframeCount()
		{
			return keyframes.Count;
		}

		public abstract bool IsValid { get; }

		public abstract IEnumerable<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action onKeyframeProcessed);
	}

	/// <summary>
	/// A track that moves one effector: one curve between each pair of keyframes.
	/// </summary>
	public class DimensionalAnimationTrack : CurvedAnimationTrack
	{
		public EffectorPart effector;

		public DimensionalAnimationTrack(EffectorPart effector)
		{
			this.effector = effector;
		}

		public override bool IsValid => effector != null;

		/// <summary>
		/// Works on a copy of the keyframes, as an edit may change them meanwhile (the cache then starts
		/// again). Each keyframe is reported once processed; a cancelled computation stops between
		/// keyframes.
		/// </summary>
		public override IEnumerable<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action onKeyframeProcessed)
		{
			Keyframe[] frames = keyframes.ToArray();
			List<IMovementCurve> curves = new List<IMovementCurve>();
			for (int i = 0; i < frames.Length; i++)
			{
				if (cancellationToken.IsCancellationRequested)
					break;
				if (i > 0)
				{
					Keyframe from = frames[i - 1];
					Keyframe to = frames[i];
					curves.Add(new BezierMovementCurve(effector.GetSerialIdentifier(), from.timeMS, to.timeMS - from.timeMS, from.value, to.value));
				}
				onKeyframeProcessed?.Invoke();
			}
			return curves;
		}

		/// <summary>The track's value at a time, held before the first and after the last keyframe.</summary>
		public float ValueAt(long timeMS)
		{
			foreach (IMovementCurve curve in GetAllCurves(CancellationToken.None, null))
			{
				if (timeMS < curve.startTimeMS + curve.durationMS)
					return curve.Evaluate(timeMS);
			}
			return keyframes.Count > 0 ? keyframes[keyframes.Count - 1].value : 0;
		}
	}

	/// <summary>
	/// A track that plays media on a media effector: one curve per keyframe, lasting its value in ms.
	/// </summary>
	public class MediaAnimationTrack : BotAnimationTrack
	{
		public BotMediaEffector mediaEffector;

		public MediaAnimationTrack(BotMediaEffector mediaEffector)
		{
			this.mediaEffector = mediaEffector;
		}

		public override bool IsValid => mediaEffector != null;

		public override IEnumerable<IMovementCurve> GetAllCurves(CancellationToken cancellationToken, Action onKeyframeProcessed)
		{
			return keyframes.Select(k => (IMovementCurve)new BezierMovementCurve("media", k.timeMS, (long)k.value, 1, 1)).ToList();
		}
	}

	/// <summary>
	/// An animation clip: its tracks.
	/// </summary>
	public class BotAnimationClip
	{
		public readonly List<BotAnimationTrack> tracks = new List<BotAnimationTrack>();

		public IEnumerable<BotAnimationTrack> GetValidTracks()
		{
			return tracks.Where(t => t.IsValid).ToList();
		}
	}
}
