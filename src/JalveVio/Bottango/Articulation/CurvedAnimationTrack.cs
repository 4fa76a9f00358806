/*
 * Abstract track adding nothing to BotAnimationTrack but a protected constructor.
 */
namespace JalveVio.Bottango.Articulation
{
	public abstract class CurvedAnimationTrack : BotAnimationTrack
	{
		protected CurvedAnimationTrack() : base()
		{
		}
	}
}
