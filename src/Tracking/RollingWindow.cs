/*
 * Keeps a sliding sum of amounts over the last windowSeconds in a ring of equal time buckets, and
 * reports it as an average per second. Add and PerSecond both first advance the ring to the given
 * time, dropping buckets that have aged out. A time earlier than the head bucket's start adds to
 * the head.
 */
using System;

namespace DpsMeter.Tracking
{
    public sealed class RollingWindow
    {
        private readonly float[] _buckets;
        private readonly float _bucketSeconds;
        private readonly float _windowSeconds;
        private int _head;
        private float _headStart;
        private double _sum;
        private bool _primed;

        public RollingWindow(float windowSeconds = 5f, int bucketCount = 50)
        {
            // At least two buckets are kept. With the defaults, each bucket spans 5 / 50 = 0.1
            // seconds.
            if (bucketCount < 2) bucketCount = 2;
            _buckets = new float[bucketCount];
            _windowSeconds = windowSeconds;
            _bucketSeconds = windowSeconds / bucketCount;
        }

        public void Add(float now, float amount)
        {
            Advance(now);
            _buckets[_head] += amount;
            _sum += amount;
        }

        public double PerSecond(float now)
        {
            Advance(now);
            // Always divides by the full window, even if less time than that has passed since the
            // first sample.
            return _sum / _windowSeconds;
        }

        private void Advance(float now)
        {
            // The first call only fixes the head bucket's start time.
            if (!_primed)
            {
                _primed = true;
                _headStart = now;
                return;
            }
            float elapsed = now - _headStart;
            if (elapsed < _bucketSeconds) return;

            // Example with 0.1 s buckets: elapsed 0.35 gives 3 steps, clearing the next three
            // buckets and moving _headStart forward 0.3, so the leftover 0.05 carries into the new
            // head.
            int steps = (int)(elapsed / _bucketSeconds);
            // A gap of a whole window or more empties everything at once.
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
                _buckets[_head] = 0f;
            }
            // Guards against a small negative total left by subtracting float buckets from the
            // double sum.
            if (_sum < 0) _sum = 0;
            _headStart += steps * _bucketSeconds;
        }

        public void Reset()
        {
            Array.Clear(_buckets, 0, _buckets.Length);
            _sum = 0;
            _head = 0;
            // With _primed false, the next call restarts the clock at its own time.
            _primed = false;
        }
    }
}
