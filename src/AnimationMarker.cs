/*
 * A selectable marker at a frame of an animation track; Clone copies the frame and parent track
 * but leaves the title unset.
 */
using Newtonsoft.Json;
using JalveVio.Bottango.Articulation;

public class AnimationMarker : ISelectable
{
	public int frame;
	public string title;
	public BotAnimationTrack parentTrack;
	public AnimationMarker() { }

	public AnimationMarker(int frame, BotAnimationTrack parentTrack)
	{
		this.frame = frame;
		this.parentTrack = parentTrack;
	}

	public AnimationMarker Clone()
	{
		return new AnimationMarker(frame, parentTrack);
	}
}
