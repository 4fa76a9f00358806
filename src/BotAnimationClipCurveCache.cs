/*
 * Builds the movement curves of a clip's valid non-media tracks on a background thread and keeps
 * the last finished result. MarkDirty cancels any running build and starts a new one, Stop cancels
 * and blocks later builds, and GetCachedCurves hands out clones plus media track curves built
 * fresh on each call. Progress is the share of dimensional track keyframes processed, and a lock
 * makes cancelling and publishing exclusive.
 */
using System.Collections.Generic;
using System.Threading;
using JalveVio.Bottango.Articulation;
using UnityEngine;

public class BotAnimationClipCurveCache
{
	private BotAnimationClip clip;
	public float preCacheProgress { get; private set; }

	List<IMovementCurve> cachedCurves;
	private Thread cacheThread;
	private CancellationTokenSource cancelTokeSource;

	private bool stopped;
	private readonly object publishLock = new object();

	public BotAnimationClipCurveCache(BotAnimationClip clip)
	{
		this.clip = clip;
	}

	/// <summary>
	/// Clears and cancels under the lock, so a running build either published before this clears it
	/// or sees the cancellation. After Stop only this clearing and cancelling happen and no new
	/// thread starts.
	/// </summary>
	public void MarkDirty()
	{
		lock (publishLock)
		{
			cachedCurves = null;

			if (cancelTokeSource != null)
			{
				cancelTokeSource.Cancel();
			}
		}

		if (stopped)
		{
			return;
		}

		cancelTokeSource = new CancellationTokenSource();
		var cancellationToken = cancelTokeSource.Token;

		cacheThread = new Thread(() => { CacheCurves(cancellationToken); });
		cacheThread.Start();
	}

	public bool Complete => cachedCurves != null;

	/// <summary>
	/// Clones each cached curve so callers can change them without touching the cache; media curves
	/// are built on the calling thread, uncancellable, on every call. Returns null with a warning
	/// until a build has finished.
	/// </summary>
	public List<IMovementCurve> GetCachedCurves()
	{
		if (cachedCurves != null)
		{
			List<IMovementCurve> curvesToReturn = new List<IMovementCurve>();
			foreach (var curve in cachedCurves)
			{
				curvesToReturn.Add(curve.Clone());
			}

			foreach (var track in clip.GetValidTracks())
			{
				if (track is MediaAnimationTrack)
				{
					var curvesForTrack = track.GetAllCurves(CancellationToken.None, null);
					foreach (var curve in curvesForTrack)
					{
						curvesToReturn.Add(curve.Clone());
					}
				}
			}

			return curvesToReturn;
		}
		else
		{
			Debug.LogWarning("Attempting to get cached curves from an incomplete cache");
			return null;
		}
	}

	public void Stop()
	{
		lock (publishLock)
		{
			cachedCurves = null;

			if (cancelTokeSource != null)
			{
				cancelTokeSource.Cancel();
			}
		}
		cancelTokeSource = null;
		cacheThread = null;
		
		stopped = true;
	}

	private void CacheCurves(CancellationToken cancellationToken)
	{
		preCacheProgress = 0f;

		int numKeyframes = 0;
		int keyframeProgress = 0;
		foreach (var track in clip.GetValidTracks())
		{
			if (track is DimensionalAnimationTrack)
			{
				numKeyframes += track.GetKeyframeCount();
			}
		}
		// Runs once per keyframe of a dimensional track. Example: 4 keyframes counted and 3
		// callbacks give 3 / 4 = 0.75; extra callbacks are clamped at 1, and with no keyframes
		// progress stays 0.
		var increaseCacheProgress = new System.Action(() => {
			keyframeProgress++;
			if (numKeyframes > 0)
			{
				preCacheProgress = (float)keyframeProgress / numKeyframes;
				if (preCacheProgress > 1f)
				{
					preCacheProgress = 1f;
				}
			}
		});

		List<IMovementCurve> curves = new List<IMovementCurve>();
		foreach (var track in clip.GetValidTracks())
		{
			if (!(track is MediaAnimationTrack)) //media tracks are appended when the cached curves are fetched
			{
				System.Action increaseKeyframeCount = null;
				if (track is DimensionalAnimationTrack)
				{
					increaseKeyframeCount = increaseCacheProgress;
				}
				var curvesForTrack = track.GetAllCurves(cancellationToken, increaseKeyframeCount);
				curves.AddRange(curvesForTrack);

				// Checked after each track so a cancelled build stops early; the locked check
				// below covers cancellation during the last track.
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}
		}

		// Results are published only if the run was not cancelled, checked under the lock that
		// clearing and cancelling take, so stale curves never replace a newer request's output.
		lock (publishLock)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			cachedCurves = curves;
		}
	}
}
