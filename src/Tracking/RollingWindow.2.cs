using System;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Time-bucketed circular accumulator: by default 50 x 100 ms buckets give a 5 s window.
    /// </summary>
    public sealed class RollingWindow
    {
        private readonly float[] _buckets;
        private readonly float _bucketSeconds;
        private readonly float _windowSeconds;

        /// <summary>
        /// The head bucket is the newest; moving forward clears the oldest, which becomes the new
        /// head.
        /// </summary>
        private int _head;          // index of the bucket covering [_headStart, _headStart + _bucketSeconds)
        private float _headStart;
        private double _sum;
        private bool _primed;

        public RollingWindow(float windowSeconds = 5f, int bucketCount = 50)
        {
            // At least two buckets, so the window always has some history next to the bucket being
            // filled.
            if (bucketCount < 2) bucketCount = 2;
            _buckets = new float[bucketCount];
            _windowSeconds = windowSeconds;
            // Example: 5 s / 50 = 0.1 s per bucket.
            _bucketSeconds = windowSeconds / bucketCount;
        }

        /// <summary>
        /// Add an amount at the passage of game time (use Time.fixedTime / Run.instance.fixedTime).
        /// </summary>
        public void Add(float now, float amount)
        {
            Advance(now);
            _buckets[_head] += amount;
            _sum += amount;
        }

        public double PerSecond(float now)
        {
            Advance(now);
            // Divides by the full window even just after priming, so the rate climbs over the
            // first 5 s instead of spiking.
            return _sum / _windowSeconds;
        }

        private void Advance(float now)
        {
            // The first call only sets the time base; an Add in that same call still lands in
            // bucket 0.
            if (!_primed)
            {
                _primed = true;
                _headStart = now;
                return;
            }

            var elapsed = now - _headStart;
            // A time going backwards gives a negative elapsed and is ignored here.
            if (elapsed < _bucketSeconds) return;

            int steps = (int)(elapsed / _bucketSeconds);
            // A gap as long as the whole window drops all history. Example: 50 steps of 0.1 s is
            // the full 5 s.
            if (steps >= _buckets.Length)
            {
                Array.Clear(_buckets, 0, _buckets.Length);
                _sum = 0;
                _head = 0;
                _headStart = now;
                return;
            }

            for (int i = 0; i < steps; i++)
            {
                _head = (_head + 1) % _buckets.Length;
                _sum -= _buckets[_head];
                _buckets[_head] = 0;
            }
            if (_sum < 0) _sum = 0; // drift from repeated float subtraction

            // Moved by whole buckets, not set to now, so the leftover fraction is kept. Example:
            // elapsed 0.25 s gives 2 steps and a start 0.2 s later.
            _headStart += steps * _bucketSeconds;
        }

        public void Reset()
        {
            Array.Clear(_buckets, 0, _buckets.Length);
            _sum = 0;
            _head = 0;
            _primed = false;
        }
    }
}
