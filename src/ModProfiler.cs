/*
 * Gathers this mod's Stopwatch ticks: Add sums into the current frame, and NextFrame, called once
 * per frame, folds that into the total and peak.
 */
using System.Diagnostics;

namespace ValheimCelShading;

/// <summary>
/// Accumulates the time this mod spends per frame and keeps the average and peak.
/// </summary>
internal static class ModProfiler
{
    private static long _frameTicks;
    private static long _sumTicks;
    private static long _peakTicks;
    private static int _frames;

    public static void Add(long ticks)
    {
        _frameTicks += ticks;
    }

    public static void NextFrame()
    {
        _sumTicks += _frameTicks;
        if (_frameTicks > _peakTicks)
        {
            _peakTicks = _frameTicks;
        }

        _frames++;
        // Clearing the running frame total starts the next frame at zero.
        _frameTicks = 0;
    }

    public static void Reset()
    {
        _sumTicks = 0;
        _peakTicks = 0;
        _frames = 0;
    }

    /// <summary>
    /// Example: at 10,000,000 ticks a second, 50,000 ticks over 10 frames is 5 ms, which averages
    /// 0.5 ms.
    /// </summary>
    public static float AverageMs => _frames > 0 ? (float)(_sumTicks * 1000.0 / Stopwatch.Frequency / _frames) : 0f;
    public static float PeakMs => (float)(_peakTicks * 1000.0 / Stopwatch.Frequency);
}
