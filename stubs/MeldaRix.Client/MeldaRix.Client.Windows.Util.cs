// Stand-in for the product's utility library: MeldaRix.Client.Windows.Util.
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Util.Extensions
{
    public static class CollectionExtensions
    {
        public static void AddIf<T>(this ICollection<T> collection, bool condition, T item)
        {
            if (condition)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// The items in order, keeping the first of each key.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The Description attribute of each flag set in the value (its name where it has none),
        /// in the order the flags are declared.
        /// </summary>
        public static IEnumerable<string> GetDescriptions(this Enum value)
        {
            foreach (Enum flag in Enum.GetValues(value.GetType()))
            {
                if (Convert.ToUInt64(flag) != 0 && value.HasFlag(flag))
                {
                    var field = value.GetType().GetField(flag.ToString());
                    var description = (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute));
                    yield return description?.Description ?? flag.ToString();
                }
            }
        }
    }
}
