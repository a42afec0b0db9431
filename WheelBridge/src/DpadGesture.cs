/// <summary>
/// Splits a D-pad press into a quick tap or, once held past the hold window,
/// a continuous look direction.
/// </summary>
sealed class DpadGesture
{
	int heldDirection;
	long pressedAt;
	bool tapSent;
	bool lookHeld;

	public void Reset()
	{
		heldDirection = 0;
		pressedAt = 0;
		tapSent = false;
		lookHeld = false;
	}

	/// <returns>
	/// Tap, when the press should be sent as a single tap; Look, when the
	/// direction is being held for looking.
	/// </returns>
	public Decision Update(int direction, long now, int holdMs, bool lookEnabled, bool wheelOpen)
	{
		var decision = new Decision();
		if (direction != heldDirection)
		{
			// Taps on release only if no tap or look was sent. Sliding straight to another
			// direction drops the old press with no tap.
			if (heldDirection != 0 && direction == 0 && !tapSent && !lookHeld)
				decision.Tap = heldDirection;
			heldDirection = direction;
			pressedAt = now;
			tapSent = false;
			lookHeld = false;
			if (direction != 0 && (!lookEnabled || wheelOpen))
			{
				// Look is off or the wheel is open, so tap at once.
				decision.Tap = direction;
				tapSent = true;
			}
		}
		if (direction != 0 && lookEnabled && !wheelOpen && !tapSent && now - pressedAt >= holdMs)
			lookHeld = true;
		// Look repeats on every call while held, and stops while the wheel is open.
		decision.Look = direction != 0 && lookHeld && !wheelOpen ? direction : 0;
		return decision;
	}

	public struct Decision
	{
		public int Tap;
		public int Look;
	}
}
