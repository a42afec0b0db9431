using System;

/// <summary>
/// Turns both shoulder buttons held together into a single jump, and passes a
/// lone shoulder press through once it is clear that no chord is coming.  A
/// shoulder that opens a chord is withheld until the chord resolves.
/// </summary>
sealed class HyperspaceGesture
{
	private const int Shoulders = 0x0300;
	private const long ChordWindowMs = 120;
	private const long HoldMs = 300;

	private enum Phase { Idle, Pending, Single, Chord, Locked }
	/// <summary>
	/// Starts locked, so shoulders held at startup or after Reset are ignored until released.
	/// </summary>
	private Phase phase = Phase.Locked;
	private int first;
	private long pressedAt;
	private long pairedAt;

	public void Reset()
	{
		phase = Phase.Locked;
	}

	/// <returns>What the game should see in place of the raw mask; Jump happens once per chord.</returns>
	public Decision Update(int buttons, long now)
	{
		var pair = buttons & Shoulders;
		var decision = new Decision { Buttons = buttons & ~Shoulders };

		// Ignore the shoulders until they're released, so a held chord can't
		// fire twice.
		if (phase == Phase.Locked)
		{
			if (pair == 0) phase = Phase.Idle;
			return decision;
		}

		// A shoulder opens a small window to decide whether the partner is coming.
		// The window does not restart.
		if (phase == Phase.Idle && pair != 0)
		{
			first = pair;
			pressedAt = now;
			phase = pair == Shoulders ? Phase.Chord : Phase.Pending;
			pairedAt = now;
		}
		if (phase == Phase.Pending)
		{
			// This test uses <= and the test below uses >=, so at exactly 120 ms the chord wins.
			if (pair == Shoulders && now - pressedAt <= ChordWindowMs)
			{
				phase = Phase.Chord;
				pairedAt = now;
			}
			else if (pair == 0 || pair != first || now - pressedAt >= ChordWindowMs)
			{
				// The window passed, the shoulders changed, or the opening
				// shoulder was released.
				decision.Buttons |= first;
				phase = Phase.Single;
				return decision;
			}
		}
		if (phase == Phase.Single)
		{
			decision.Buttons |= pair;
			if (pair == 0) phase = Phase.Idle;
		}
		else if (phase == Phase.Chord)
		{
			// A chord released before HoldMs locks with no jump and no shoulder output.
			if (pair != Shoulders)
				phase = Phase.Locked;
			else if (now - pairedAt >= HoldMs)
			{
				decision.Jump = true;
				phase = Phase.Locked;
			}
		}
		return decision;
	}

	public struct Decision
	{
		public int Buttons;
		public bool Jump;
	}
}
