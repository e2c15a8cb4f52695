using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Elapsed time of a direct cinematic sequence in real seconds. Time spent paused does not count,
/// so a sequence frozen while frames load resumes where it stopped.
/// </summary>
public sealed class ArenaDirectCinematicSequenceClockV07
{
    private double startedAt;
    private double pausedAt;
    private double pausedTotal;

    public bool Running { get; private set; }
    public bool Paused { get; private set; }

    public void Start(double now)
    {
        Running = true;
        Paused = false;
        startedAt = now;
        pausedAt = 0d;
        pausedTotal = 0d;
    }

    public void SetPaused(bool paused, double now)
    {
        if (!Running || paused == Paused) return;
        if (paused) pausedAt = now;
        else pausedTotal += Math.Max(0d, now - pausedAt);
        Paused = paused;
    }

    /// <summary>Zero while stopped; while paused, the time reached when the pause began.</summary>
    public double Elapsed(double now)
    {
        if (!Running) return 0d;
        double end = Paused ? pausedAt : now;
        return Math.Max(0d, end - startedAt - pausedTotal);
    }

    public void Reset()
    {
        Running = false;
        Paused = false;
        startedAt = pausedAt = pausedTotal = 0d;
    }
}
