/*
 * Keeps values under long keys for a fixed lifetime on an injected clock. Every read goes through
 * IsLive, which compares the stored expiry with the current time, so an expired entry behaves as
 * absent even while it still sits in the dictionary. Entries leave the dictionary only through
 * TryRemove, Clear, an overwrite in TryAdd or a RemoveExpired sweep. The caller has to run that
 * sweep to see which entries timed out.
 */
using System;
using System.Collections.Generic;

namespace SkillSteal.Core
{
    /// <summary>
    /// <c>long</c> keyed map whose entries expire after a fixed lifetime measured on an
    /// <see cref="IClock"/>.  Expired entries are invisible to lookups and are removed by
    /// <see cref="RemoveExpired"/>.
    /// </summary>
    /// <typeparam name="TValue">Stored value.</typeparam>
    public sealed class ExpiringMap<TValue>
    {
        private readonly IClock _clock;
        private readonly Dictionary<long, Entry> _entries = new Dictionary<long, Entry>();

        public ExpiringMap(IClock clock, double lifetimeSeconds)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // Zero or negative lifetimes are refused, since every entry would be expired the
            // moment it is added.
            if (lifetimeSeconds <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(lifetimeSeconds));
            }
            LifetimeSeconds = lifetimeSeconds;
        }

        public double LifetimeSeconds { get; }

        /// <summary>Number of live entries.</summary>
        public int Count
        {
            get
            {
                // Scans all entries and skips the ones that have expired but were not yet swept.
                double now = _clock.Now;
                int live = 0;
                foreach (Entry entry in _entries.Values)
                {
                    if (entry.ExpiresAt > now)
                    {
                        live++;
                    }
                }
                return live;
            }
        }

        /// <summary>
        /// Stores a value for <paramref name="key"/>.  Returns false and leaves the stored
        /// value untouched when a live entry already uses that key.
        /// </summary>
        public bool TryAdd(long key, TValue value)
        {
            if (IsLive(key, out _))
            {
                return false;
            }
            // An expired entry under the same key is overwritten here with a new value and a fresh
            // expiry; e.g. with lifetime 30, a value added at clock 10 expires at 40.
            _entries[key] = new Entry(value, _clock.Now + LifetimeSeconds);
            return true;
        }

        /// <summary>True when there is a live entry for <paramref name="key"/>.</summary>
        public bool Contains(long key) => IsLive(key, out _);

        /// <summary>Gets the live value for <paramref name="key"/>.</summary>
        public bool TryGet(long key, out TValue value)
        {
            if (IsLive(key, out Entry entry))
            {
                value = entry.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>Removes the entry and reports its value.  False for a missing or expired entry.</summary>
        public bool TryRemove(long key, out TValue value)
        {
            if (IsLive(key, out Entry entry))
            {
                _entries.Remove(key);
                value = entry.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Deletes every entry whose lifetime has ended and returns the removed pairs, oldest
        /// expiry first, so the caller can report each one.
        /// </summary>
        public List<KeyValuePair<long, TValue>> RemoveExpired()
        {
            // Reads the clock once so every entry is judged against the same instant.
            double now = _clock.Now;
            var expired = new List<KeyValuePair<long, Entry>>();
            foreach (KeyValuePair<long, Entry> pair in _entries)
            {
                // Uses <= to mirror the > in IsLive, so an entry at exactly its expiry is both
                // invisible and swept.
                if (pair.Value.ExpiresAt <= now)
                {
                    expired.Add(pair);
                }
            }
            // List.Sort is not stable, so entries with equal expiry come back in no set order.
            expired.Sort((a, b) => a.Value.ExpiresAt.CompareTo(b.Value.ExpiresAt));
            var values = new List<KeyValuePair<long, TValue>>(expired.Count);
            foreach (KeyValuePair<long, Entry> pair in expired)
            {
                // Removing after the scan avoids changing the dictionary while it is being
                // enumerated.
                _entries.Remove(pair.Key);
                values.Add(new KeyValuePair<long, TValue>(pair.Key, pair.Value.Value));
            }
            return values;
        }

        /// <summary>Removes every entry.</summary>
        public void Clear() => _entries.Clear();

        private bool IsLive(long key, out Entry entry)
        {
            // An entry is live only while ExpiresAt is strictly after now.
            return _entries.TryGetValue(key, out entry) && entry.ExpiresAt > _clock.Now;
        }

        private readonly struct Entry
        {
            public Entry(TValue value, double expiresAt)
            {
                Value = value;
                ExpiresAt = expiresAt;
            }

            public TValue Value { get; }
            public double ExpiresAt { get; }
        }
    }
}
