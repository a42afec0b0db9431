using System;
using System.Collections.Generic;
using System.Linq;

// Interprets controller snapshots during a capture, kept apart from the WinForms wizard so the
// decision logic is testable without a message loop or a pad.
sealed class CaptureCandidate
{
    public int Device;
    public string Kind;       // "Button", "Hat", or "Axis"
    public int Index;
    public int Direction;     // hat: the observed direction bits; axis: +1/-1
    public int Peak;          // largest excursion in the capture unit
    public bool Ambiguous;    // another axis produced a comparably strong candidate
}

/// <summary>
/// One capture session. For each snapshot the caller calls NextTick, then Feed for every input,
/// then Settle; Best can be asked at any point.
/// </summary>
sealed class InputCapture
{
    // Which physical things a wizard step can accept.
    internal enum Mode { Axis, Digital, Any }

    private const int NoiseTicks = 8;       // resting snapshots before the baseline is locked
    private const int NoiseLimit = 1500;    // largest resting noise an axis may show and still count
    private const int AxisThreshold = 4096; // about a quarter of an axis
    private const int SideThreshold = 16000;// a quarter of the offset-binary range
    private readonly Mode mode;
    private readonly bool axisSides;        // also accept an axis traveling one half
    private int tick;
    /// <summary>
    /// Shared by all tracks, so FirstChange values order first presses across devices.
    /// </summary>
    private int changeCounter;
    private readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();
    private readonly Dictionary<string, int> noise = new Dictionary<string, int>();

    private sealed class Track
    {
        public int Device, Index, Baseline, Min, Max, Last;
        public string Kind;
        public bool Seen;
        public int FirstChange = -1;  // order of the first snapshot where it left its baseline
    }

    public InputCapture(Mode mode, bool axisSides)
    {
        this.mode = mode;
        this.axisSides = axisSides;
    }

    public void NextTick()
    {
        tick++;
    }

    public void Feed(int device, string kind, int index, int raw)
    {
        string key = device + ":" + kind + index;
        Track track;
        if (!tracks.TryGetValue(key, out track))
        {
            // The first value seen becomes the baseline and is not a change, so a button already
            // held when the capture starts counts once it is released.
            tracks[key] = track = new Track { Device = device, Kind = kind, Index = index, Baseline = raw, Min = raw, Max = raw, Last = raw, Seen = true };
            return;
        }
        track.Last = raw;
        // A centred hat rests, so a direction held at the start counts when pressed again.
        if (kind == "Hat" && raw == 0) track.Baseline = 0;
        if (raw < track.Min) track.Min = raw;
        if (raw > track.Max) track.Max = raw;
        // The first snapshot a digital control leaves its resting value is when it was pressed;
        // an axis is judged by excursion instead, so its resting value is not a change.
        if (kind != "Axis" && raw != track.Baseline && (kind == "Button" || raw != 0) && track.FirstChange < 0)
            track.FirstChange = changeCounter++;
    }

    // Distance from resting to the farther end reached; the direction is the side that went farther.
    private int Travel(Track t, out int direction)
    {
        int up = t.Max - t.Baseline, down = t.Baseline - t.Min;
        // A tie goes to +1.
        direction = up >= down ? 1 : -1;
        return Math.Max(up, down);
    }

    public void Settle()
    {
        // Acts only on the snapshot where tick reaches exactly 8. An axis first fed later keeps
        // its first value as baseline and has no noise entry, so it is never dropped as noisy.
        if (tick != NoiseTicks)
            return;
        // Once the noise window has passed, record each axis's peak-to-peak resting noise, then
        // re-base every axis at its current value so excursions are measured from there.
        foreach (var kv in tracks)
            if (kv.Value.Kind == "Axis")
                noise[kv.Key] = kv.Value.Max - kv.Value.Min;
        // Noise is read before re-basing, since re-basing collapses Max and Min to one value.
        foreach (var kv in tracks)
            if (kv.Value.Kind == "Axis")
                kv.Value.Baseline = kv.Value.Max = kv.Value.Min = kv.Value.Last;
    }

    // The strongest legitimate change: a button or hat leaving its resting value beats analog
    // movement. Axis motion needs to clear a fixed travel and must not be a noisy axis.
    public CaptureCandidate Best()
    {
        // Nothing is reported until the noise window has passed.
        if (tick < NoiseTicks)
            return null;

        Track digital = null;
        Track hat = null;
        if (mode != Mode.Axis)
        {
            // The earliest first change wins, so a later press cannot displace the first.
            digital = tracks.Values.Where(t => t.Kind == "Button" && t.FirstChange >= 0).OrderBy(t => t.FirstChange).FirstOrDefault();
            // A hat counts once it has left its resting value and is not centered now.
            hat = tracks.Values.Where(t => t.Kind == "Hat" && t.FirstChange >= 0 && t.Last != 0).OrderBy(t => t.FirstChange).FirstOrDefault();
        }
        // Between a button and a hat, the one that changed first wins.
        if (digital != null && (hat == null || digital.FirstChange < hat.FirstChange))
            return new CaptureCandidate { Device = digital.Device, Kind = "Button", Index = digital.Index };
        // The hat's current value gives the pressed direction.
        if (hat != null)
            return new CaptureCandidate { Device = hat.Device, Kind = "Hat", Index = hat.Index, Direction = hat.Last & 15 };

        // Digital steps without axis sides never take an axis.
        if (mode == Mode.Digital && !axisSides)
            return null;

        // In digital mode an axis must travel 16000 to stand in for a button; axis and any modes
        // need 4096.
        int threshold = mode == Mode.Digital ? SideThreshold : AxisThreshold;
        var candidates = new List<CaptureCandidate>();
        foreach (var kv in tracks)
        {
            Track t = kv.Value;
            if (t.Kind != "Axis") continue;
            int noiseExcursion;
            // An axis whose resting peak-to-peak exceeds 1500 is skipped for the whole capture;
            // jitter between -8000 and 8000 measures 16000.
            if (noise.TryGetValue(kv.Key, out noiseExcursion) && noiseExcursion > NoiseLimit)
                continue;
            int direction;
            int travel = Travel(t, out direction);
            if (travel < threshold)
                continue;
            candidates.Add(new CaptureCandidate { Device = t.Device, Kind = "Axis", Index = t.Index, Direction = direction, Peak = travel });
        }
        if (candidates.Count == 0)
            return null;
        var ordered = candidates.OrderByDescending(c => c.Peak).ToList();
        // Two axes at 20000 and 18000: 18000 × 10 = 180000 exceeds 20000 × 6 = 120000, and 20000
        // is below 60000, so the best is flagged ambiguous.
        var best = ordered[0];
        // Ambiguous when the second strongest reaches more than 60% of the first and the first
        // is not a near-full excursion.
        best.Ambiguous = ordered.Count > 1 && ordered[1].Peak * 10 > best.Peak * 6 && best.Peak < 60000;
        return best;
    }

    // Regression checks for the capture rules.
    internal static bool SelfTest()
    {
        InputCapture capture = new InputCapture(Mode.Digital, true);
        int step;
        // Settle acts at step 7, when tick reaches 8, so the press at step 9 comes after the
        // baseline is locked.
        for (step = 0; step < 12; step++)
        {
            capture.NextTick();
            capture.Feed(0, "Button", 0, 0);
            capture.Feed(0, "Axis", 1, 100 + (step % 2));            // small alternating jitter
            capture.Feed(1, "Button", 4, step >= 9 ? 1 : 0);         // the real change, another device
            capture.Settle();
        }
        CaptureCandidate found = capture.Best();
        if (found == null || found.Device != 1 || found.Kind != "Button" || found.Index != 4)
            return false;

        // An axis moving to its negative end must resolve to direction -1 and win clearly; a
        // button is ignored in axis mode.
        capture = new InputCapture(Mode.Axis, false);
        for (step = 0; step < 14; step++)
        {
            capture.NextTick();
            // Travel of 30000 downward gives -1; the second axis travels 3000, under 4096, so no
            // rival makes the result ambiguous.
            capture.Feed(0, "Axis", 0, step >= 10 ? -30000 : 0);     // the real move
            capture.Feed(0, "Axis", 1, step >= 10 ? 3000 : 0);       // below the threshold
            // Axis mode skips buttons entirely.
            capture.Feed(0, "Button", 2, step >= 10 ? 1 : 0);        // stays pressed after the move
            capture.Settle();
        }
        found = capture.Best();
        if (found == null || found.Index != 0 || found.Direction != -1 || found.Ambiguous)
            return false;

        // Two axes moving by similar amounts must read as ambiguous.
        capture = new InputCapture(Mode.Axis, false);
        for (step = 0; step < 14; step++)
        {
            capture.NextTick();
            capture.Feed(0, "Axis", 0, step >= 10 ? 20000 : 0);
            capture.Feed(0, "Axis", 1, step >= 10 ? 18000 : 0);
            capture.Settle();
        }
        if (!capture.Best().Ambiguous)
            return false;

        // An axis that jitters while resting is excluded; a steady axis that then moves is captured.
        capture = new InputCapture(Mode.Axis, false);
        for (step = 0; step < 20; step++)
        {
            capture.NextTick();
            capture.Feed(0, "Axis", 0, step % 2 == 0 ? -8000 : 8000);  // jitter inside the dead zone
            // From -32768 to -12768 is a travel of 20000 upward, so the direction is +1.
            capture.Feed(0, "Axis", 1, -32768 + (step >= 12 ? 20000 : 0)); // firmly past it
            capture.Settle();
        }
        found = capture.Best();
        if (found == null || found.Index != 1 || found.Direction != 1)
            return false;

        // A hat press wins over axis movement in the same capture.
        capture = new InputCapture(Mode.Digital, true);
        for (step = 0; step < 12; step++)
        {
            capture.NextTick();
            capture.Feed(0, "Hat", 0, step >= 10 ? 1 : 0);
            // The axis travel of 5000 is also under the digital threshold of 16000, but the hat
            // would be taken first regardless.
            capture.Feed(0, "Axis", 0, step >= 10 ? 5000 : 0);
            capture.Settle();
        }
        found = capture.Best();
        if (found == null || found.Kind != "Hat" || found.Direction != 1)
            return false;

        // In digital mode an axis must travel a whole side before it counts.
        capture = new InputCapture(Mode.Digital, true);
        for (step = 0; step < 12; step++)
        {
            capture.NextTick();
            // 5000 is under the 16000 a digital step needs.
            capture.Feed(0, "Axis", 0, step >= 10 ? 5000 : 0);
            capture.Settle();
        }
        if (capture.Best() != null)
            return false;

        // Nothing is reported before the noise window has passed.
        capture = new InputCapture(Mode.Any, true);
        capture.NextTick();
        capture.Feed(0, "Button", 0, 0);
        capture.NextTick();
        capture.Feed(0, "Button", 0, 1);
        // Only two ticks have passed, fewer than 8, so the press goes unreported.
        return capture.Best() == null;
    }
}
