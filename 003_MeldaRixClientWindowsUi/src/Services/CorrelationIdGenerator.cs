/*
 * Produces short ids unique within the process, as fixed 13-character strings. A static counter
 * seeded from UTC ticks is atomically incremented on each call, and the value is written in base
 * 32, most significant group first.
 */
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Services
{
    // Simple ID generation, 64 bits -> 13 chars - optimized for speed (lookup + bit mask) over space (reduce charset)
    internal static class CorrelationIdGenerator
    {
        /// <summary>
        /// Each char stands for one 5-bit group; the chars ascend in code order, so equal-length
        /// ids sort like their numbers.
        /// </summary>
        private static readonly string Encode32Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
        private static long lastId = System.DateTime.UtcNow.Ticks;

        public static string GetNextId()
        {
            // Interlocked.Increment gives concurrent callers distinct, increasing values.
            return GenerateId(Interlocked.Increment(ref lastId));
        }

        /// <summary>
        /// 13 groups of 5 bits cover the 64 bits, the first taking bits 60-63. Example: id 33 gives
        /// last char '1' (33 &amp; 31 = 1) and '1' before it (33 &gt;&gt; 5 = 1), so 0000000000011.
        /// </summary>
        private static unsafe string GenerateId(long id)
        {
            /* A simple base32 encoding */
            char* buffer = stackalloc char[13];
            *(char*)buffer = Encode32Chars[(int)((id >> 60) & 31)];
            *(char*)(buffer + 1) = Encode32Chars[(int)((id >> 55) & 31)];
            *(char*)(buffer + 2) = Encode32Chars[(int)((id >> 50) & 31)];
            *(char*)(buffer + 3) = Encode32Chars[(int)((id >> 45) & 31)];
            *(char*)(buffer + 4) = Encode32Chars[(int)((id >> 40) & 31)];
            *(char*)(buffer + 5) = Encode32Chars[(int)((id >> 35) & 31)];
            *(char*)(buffer + 6) = Encode32Chars[(int)((id >> 30) & 31)];
            *(char*)(buffer + 7) = Encode32Chars[(int)((id >> 25) & 31)];
            *(char*)(buffer + 8) = Encode32Chars[(int)((id >> 20) & 31)];
            *(char*)(buffer + 9) = Encode32Chars[(int)((id >> 15) & 31)];
            *(char*)(buffer + 10) = Encode32Chars[(int)((id >> 10) & 31)];
            *(char*)(buffer + 11) = Encode32Chars[(int)((id >> 5) & 31)];
            *(char*)(buffer + 12) = Encode32Chars[(int)(id & 31)];
            // The string copies the 13 chars before the stack buffer goes away.
            return new string(buffer, 0, 13);
        }
    }
}
