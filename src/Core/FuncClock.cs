/*
 * Wraps a delegate as an IClock, calling it on every read of Now; a null delegate is rejected at
 * construction.
 */
using System;

namespace SkillSteal.Core
{
    /// <summary>
    /// Adapts a <c>double</c> seconds source to <see cref="IClock"/>.
    /// </summary>
    public sealed class FuncClock : IClock
    {
        private readonly Func<double> _now;

        public FuncClock(Func<double> now)
        {
            _now = now ?? throw new ArgumentNullException(nameof(now));
        }

        public double Now => _now();
    }
}
