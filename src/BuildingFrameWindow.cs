/*
 * Collects one benchmark window of 300 frame times plus per-frame renderer counters, then formats
 * their averages and percentiles. After each reset, Record drops one frame and then a warmup
 * measured in seconds, and stores samples until it returns true at the 300th. Finish must then be
 * called: it sorts, formats and resets the window, with no warmup before the next one.
 */
using System;

namespace BlastedSwimmingTarredBugFix
{
    internal sealed class BuildingFrameWindow
    {
        internal const int Frames = 300;
        private const double WarmupSeconds = 2d;
        private readonly double[] _frameMs = new double[Frames];
        private int _count;
        private double _totalMs, _managerMs, _slots, _validationMs, _checkedSlots;
        private double _nativeBatches, _meshEventMs;
        private double _warmup = WarmupSeconds;
        private bool _discardNext = true;

        internal int Count => _count; internal double SourceSlots => _slots;
        internal double CheckedSlots => _checkedSlots;
        internal double NativeBatches => _nativeBatches;

        /// <summary>
        /// Copies all 300 slots regardless of Count; after Finish they are in sorted order.
        /// </summary>
        internal void CopyFrameTimes(double[] destination, int offset) =>
            _frameMs.CopyTo(destination, offset);

        internal void Reset(double warmupSeconds = WarmupSeconds)
        {
            _count = 0;
            _totalMs = _managerMs = _slots = _validationMs = _checkedSlots = 0d;
            _nativeBatches = _meshEventMs = 0d;
            // A reset never shortens a warmup still pending: with 0.5 s left, Reset() raises it to
            // 2 s; Finish sets it to 0 afterwards.
            _warmup = Math.Max(_warmup, warmupSeconds);
            _discardNext = true;
        }

        internal bool Record(double seconds, double managerMs, int slots,
            double validationMs, int checkedSlots, int nativeBatches, double meshEventMs)
        {
            // The negated test also rejects NaN; any unusable interval restarts the whole window,
            // warmup included.
            if (!(seconds > 0d) || double.IsInfinity(seconds))
            {
                Reset();
                return false;
            }
            if (_discardNext)
            {
                // Frame N begins with intervening work, so it measures frame N-1.
                _discardNext = false;
                return false;
            }
            if (_warmup > 0d)
            {
                // Warmup is consumed in time, not frames: at 60 fps about 120 frames are dropped.
                _warmup -= seconds;
                return false;
            }
            double ms = seconds * 1000d;
            _frameMs[_count++] = ms;
            _totalMs += ms;
            _managerMs += managerMs;
            _slots += slots;
            _validationMs += validationMs;
            _checkedSlots += checkedSlots;
            _nativeBatches += nativeBatches;
            _meshEventMs += meshEventMs;
            return _count == Frames;
        }

        internal string Finish()
        {
            Array.Sort(_frameMs);
            // Index 284 is the 285th smallest of 300 samples, so 95% lie at or below it; 296 gives
            // p99 the same way. With a 5000 ms total, avgFPS is 300000 / 5000 = 60.0.
            double p95 = _frameMs[284], p99 = _frameMs[296];
            string result = FormattableString.Invariant(
                $"frames={Frames} avgFPS={Frames * 1000d / _totalMs:F1} frameMs(avg/p95/p99)={_totalMs / Frames:F2}/{p95:F2}/{p99:F2}");
            string manager = FormattableString.Invariant(
                $"managerMs(avg)={_managerMs / Frames:F2} drawnSlots/frame={_slots / Frames:F1} modSubmissions/frame=0.0");
            string diagnostics = FormattableString.Invariant(
                $"validationMs(avg)={_validationMs / Frames:F2} submissionMs(avg)=0.00 checkedSlots/frame={_checkedSlots / Frames:F1} nativeBatchRenderers/frame={_nativeBatches / Frames:F1} meshEventMs(avg)={_meshEventMs / Frames:F2}");
            Reset();
            _warmup = 0d;
            return result + " " + manager + " " + diagnostics;
        }
    }
}
