// Stand-in for the product's framework checks: MeldaRix.Client.Windows.Models.Compatibility.
using System;

namespace MeldaRix.Client.Windows.Models.Compatibility
{
    public static class FrameworkCompatibility
    {
        /// <summary>
        /// True when T is a System.ValueTuple, i.e. the runtime binds tuple syntax to it.
        /// </summary>
        public static bool IsValueTupleType<T>()
        {
            var type = typeof(T);
            return type.IsGenericType && type.GetGenericTypeDefinition().FullName?.StartsWith("System.ValueTuple`", StringComparison.Ordinal) == true;
        }
    }
}
