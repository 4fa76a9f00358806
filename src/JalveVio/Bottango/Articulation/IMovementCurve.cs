using System;

namespace JalveVio.Bottango.Articulation
{
	/// <summary>
	/// One movement of one effector: a cubic Bezier in time (ms) and signal, from startY to endY over
	/// durationMS, shaped by its two control points (offsets from their ends).
	/// </summary>
	public interface IMovementCurve
	{
		string effectorIdentifier { get; }
		long startTimeMS { get; set; }
		long durationMS { get; }
		float startY { get; }
		float endY { get; }
		float startControlX { get; }
		float startControlY { get; }
		float endControlX { get; }
		float endControlY { get; }
		float Evaluate(long timeMS);
		IMovementCurve Clone();
	}

	public class BezierMovementCurve : IMovementCurve
	{
		public string effectorIdentifier { get; }
		public long startTimeMS { get; set; }
		public long durationMS { get; }
		public float startY { get; }
		public float endY { get; }
		public float startControlX { get; }
		public float startControlY { get; }
		public float endControlX { get; }
		public float endControlY { get; }

		public BezierMovementCurve(string effectorIdentifier, long startTimeMS, long durationMS, float startY, float endY,
			float startControlX = 0, float startControlY = 0, float endControlX = 0, float endControlY = 0)
		{
			this.effectorIdentifier = effectorIdentifier;
			this.startTimeMS = startTimeMS;
			this.durationMS = durationMS;
			this.startY = startY;
			this.endY = endY;
			this.startControlX = startControlX;
			this.startControlY = startControlY;
			this.endControlX = endControlX;
			this.endControlY = endControlY;
		}

		/// <summary>
		/// The signal at a time, found by bisecting the curve's time polynomial; before the start it is
		/// startY, after the end endY.
		/// </summary>
		public float Evaluate(long timeMS)
		{
			if (durationMS <= 0 || timeMS >= startTimeMS + durationMS)
				return endY;
			if (timeMS <= startTimeMS)
				return startY;

			float x = timeMS - startTimeMS;
			float low = 0, high = 1, t = 0.5f;
			for (int i = 0; i < 30; i++)
			{
				t = (low + high) / 2;
				if (Cubic(0, startControlX, durationMS + endControlX, durationMS, t) < x)
					low = t;
				else
					high = t;
			}
			return Cubic(startY, startY + startControlY, endY + endControlY, endY, t);
		}

		private static float Cubic(float p0, float p1, float p2, float p3, float t)
		{
			float u = 1 - t;
			return u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
		}

		public IMovementCurve Clone()
		{
			return new BezierMovementCurve(effectorIdentifier, startTimeMS, durationMS, startY, endY, startControlX, startControlY, endControlX, endControlY);
		}
	}
}
