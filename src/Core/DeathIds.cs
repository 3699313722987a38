/*
 * Creates the random non-zero id shared by one death's packets and log lines, and formats it as 16
 * hex digits, e.g. -1 as sixteen f's.
 */
using System;

namespace SkillSteal.Core
{
    /// <summary>
    /// The random identifier that ties one death to its packets and its log lines.
    /// </summary>
    public static class DeathIds
    {
        /// <summary>A fresh non-zero id, 0 is the "no death" sentinel used by the packets.</summary>
        public static long New(Func<long> random = null)
        {
            // By default the first 8 bytes of a new Guid are read as a long.
            Func<long> source = random ?? (() => BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0));
            for (int i = 0; i < 16; i++)
            {
                long value = source();
                if (value != 0)
                {
                    return value;
                }
            }
            // If the source yields 0 sixteen times in a row, e.g. a stub that always returns 0,
            // the result is 1.
            return 1;
        }

        /// <summary>Fixed width lower case hex.</summary>
        public static string Format(long deathId) => deathId.ToString("x16");
    }
}
