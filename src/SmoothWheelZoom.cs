/*
 * Holds a zoom height whose target jumps at once on each wheel notch while the current value eases
 * toward it over later frames. The caller feeds wheel deltas to AddWheel, then calls Advance with
 * the elapsed time on each frame until IsActive turns false. Reset seeds both heights, and Cancel
 * freezes the animation at the current height. The bounds passed to AddWheel are remembered and
 * applied by every later clamp, including the clamps inside Advance.
 */
using System;

namespace HuntMultiView
{
    /// <summary>
    /// Deterministic, frame-rate independent wheel-zoom spring. The target
    /// changes immediately; the current height converges over a short settle.
    /// </summary>
    internal sealed class SmoothWheelZoom
    {
        /// <summary>
        /// Rate of the exponential decay; at a 16 ms frame the factor is exp(-35 × 0.016) ≈ 0.57.
        /// </summary>
        private const double Response = 35.0; // Critical damping: no overshoot.
        /// <summary>
        /// Advance snaps to the target and goes idle once the remaining gap is this small.
        /// </summary>
        private const double SettleDistance = 0.05;

        private double _velocity;
        /// <summary>
        /// Sign of the last wheel delta, or 0 after Reset or Cancel, so the first notch never
        /// counts as a reversal.
        /// </summary>
        private int _direction;
        private double _minimum = 1.0;
        private double _maximum = double.MaxValue;

        internal double CurrentHeight { get; private set; }
        internal double TargetHeight { get; private set; }
        internal bool IsActive { get; private set; }

        internal void Reset(double height)
        {
            CurrentHeight = TargetHeight = Math.Max(1.0, height);
            _velocity = 0.0;
            _direction = 0;
            IsActive = false;
        }

        internal void AddWheel(int delta, double visibleHeight, double minimum, double maximum)
        {
            if (delta == 0) return;
            _minimum = Math.Max(1.0, minimum);
            _maximum = Math.Max(_minimum, maximum);
            int direction = Math.Sign(delta);
            // Reversing direction mid-animation restarts from the height the caller is actually
            // showing, so the new zoom does not build on the abandoned target.
            if (direction != _direction && _direction != 0)
            {
                CurrentHeight = TargetHeight = Clamp(visibleHeight);
                _velocity = 0.0;
            }
            _direction = direction;
            CurrentHeight = Clamp(CurrentHeight);
            // One notch is 120 units. For example, a delta of 240 gives steps = 2 and a target ×
            // 1.10² = 1.21. Steps are capped at ±20 per call.
            double steps = Math.Max(-20.0, Math.Min(20.0, delta / 120.0));
            TargetHeight = Clamp(TargetHeight * Math.Pow(1.10, steps));
            IsActive = Math.Abs(TargetHeight - CurrentHeight) > 0.000001;
            if (!IsActive) _velocity = 0.0;
        }

        internal void Advance(double elapsedSeconds)
        {
            if (!IsActive || elapsedSeconds <= 0) return;
            // A long stall counts as at most one second of motion.
            double dt = Math.Min(1.0, elapsedSeconds);
            double startCurrent = CurrentHeight;
            double x = startCurrent - TargetHeight;
            double v = _velocity + Response * x;
            double decay = Math.Exp(-Response * dt);
            // Closed-form step of (x + v·t)·e^(−R·t) toward the target, so the result depends on
            // elapsed time rather than on the frame count.
            CurrentHeight = TargetHeight + (x + v * dt) * decay;
            _velocity = (_velocity - Response * v * dt) * decay;
            // Pins the new value between the start and the target, so it can never pass the
            // target.
            CurrentHeight = Clamp(Math.Max(Math.Min(startCurrent, TargetHeight),
                Math.Min(Math.Max(startCurrent, TargetHeight), CurrentHeight)));
            if (Math.Abs(TargetHeight - CurrentHeight) <= SettleDistance)
            {
                CurrentHeight = TargetHeight;
                _velocity = 0.0;
                IsActive = false;
            }
        }

        internal void Cancel()
        {
            // Drops the pending target and keeps the height currently shown.
            TargetHeight = CurrentHeight;
            _velocity = 0.0;
            _direction = 0;
            IsActive = false;
        }

        private double Clamp(double height)
        {
            return Math.Max(_minimum, Math.Min(_maximum, height));
        }
    }
}
