// Stand-in for the product's client core library: the client's models (MeldaRix.Client.Core.Models).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Client.Core.Models
{
    /// <summary>
    /// How long a share stays valid, in days; -1 is never.
    /// </summary>
    public class ShareExpiration
    {
        public static readonly ShareExpiration OneDay = new ShareExpiration(1);
        public static readonly ShareExpiration ThreeDays = new ShareExpiration(3);
        public static readonly ShareExpiration Week = new ShareExpiration(7);
        public static readonly ShareExpiration Month = new ShareExpiration(30);
        public static readonly ShareExpiration ThreeMonths = new ShareExpiration(90);
        public static readonly ShareExpiration SixMonths = new ShareExpiration(180);
        public static readonly ShareExpiration Year = new ShareExpiration(365);
        public static readonly ShareExpiration Never = new ShareExpiration(-1);

        private static readonly ShareExpiration[] Presets = { OneDay, ThreeDays, Week, Month, ThreeMonths, SixMonths, Year };

        public ShareExpiration(int expirationDays)
        {
            ExpirationDays = expirationDays;
        }

        public int ExpirationDays { get; }

        /// <summary>
        /// The choices a limit of maxExpirationDays allows (-1: no limit, so Never too), and the
        /// default among them: the longest.
        /// </summary>
        public static Tuple<IEnumerable<ShareExpiration>, ShareExpiration> GetExpirationOptions(int maxExpirationDays)
        {
            var options = maxExpirationDays < 0
                ? Presets.Concat(new[] { Never }).ToList()
                : Presets.Where(p => p.ExpirationDays <= maxExpirationDays).ToList();

            if (options.Count == 0)
            {
                options.Add(new ShareExpiration(Math.Max(maxExpirationDays, 1)));
            }

            return Tuple.Create<IEnumerable<ShareExpiration>, ShareExpiration>(options, options.Last());
        }

        /// <summary>
        /// The whole days from now until the date, rounded up; no date, or one beyond any limit,
        /// is never.
        /// </summary>
        public static ShareExpiration FromExpirationDate(DateTime now, DateTime? expirationDate)
        {
            if (expirationDate == null || expirationDate.Value.Year >= 9999)
            {
                return Never;
            }

            var days = (int)Math.Max(0, Math.Ceiling((expirationDate.Value - now).TotalDays));
            return Presets.FirstOrDefault(p => p.ExpirationDays == days) ?? new ShareExpiration(days);
        }
    }
}
