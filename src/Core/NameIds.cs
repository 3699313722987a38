/*
 * Derives a negative long id from a character name with 64-bit FNV-1a. Negative ids stay apart
 * from positive player ids, and 0 is kept for an empty name.
 */
namespace SkillSteal.Core
{
    /// <summary>
    /// Stable <c>long</c> identifiers derived from a character name.
    /// </summary>
    public static class NameIds
    {
        const ulong Basis = 14695981039346656037UL;
        const ulong Prime = 1099511628211UL;

        /// <summary>
        /// FNV-1a over the UTF-16 code units of the name, made negative so it cannot
        /// collide with a positive player id.  0 when the name is empty.
        /// </summary>
        public static long FromName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            unchecked
            {
                ulong hash = Basis;
                foreach (char c in name)
                {
                    hash ^= c;
                    hash *= Prime;
                }
                long result = (long)hash;
                // Neither 0 nor long.MinValue turns into a distinct negative value when negated,
                // so both map to -1.
                if (result == 0 || result == long.MinValue)
                {
                    return -1;
                }
                // Positive hashes are negated; e.g. a hash of 5 becomes -5.
                return result > 0 ? -result : result;
            }
        }
    }
}
