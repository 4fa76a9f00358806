using System.Linq;
using CalveVan;
using JalveVio.Bottango.Articulation;
using JalveVio.Core;

/// <summary>
/// Plays the open animation clip. Jogging sends each registered motor a curve to the clip's value
/// at the current playtime.
/// </summary>
public class AnimationPlayer
{
	public const long JOG_DURATION_MS = 250;

	public bool Playing { get; set; }
	public BotAnimationClip clip;
	public long playtimeMS;

	public void JogToCurrentPlaytime(bool instant)
	{
		if (clip == null)
			return;

		long now = SerialTime.Now;
		foreach (DimensionalAnimationTrack track in clip.GetValidTracks().OfType<DimensionalAnimationTrack>())
		{
			SerialEffector effector = track.effector.serialEffector as SerialEffector;
			if (effector != null)
			{
				float value = track.ValueAt(playtimeMS);
				effector.AddCurve(new BezierMovementCurve(track.effector.GetSerialIdentifier(), now, instant ? 0 : JOG_DURATION_MS, value, value));
			}
		}
	}
}

public class AnimationManager : SceneSingleton<AnimationManager>
{
	public AnimationPlayer animationPlayer { get; } = new AnimationPlayer();
}
