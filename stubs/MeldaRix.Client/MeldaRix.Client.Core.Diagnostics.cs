// Stand-in for the product's client core library: diagnostics markers (MeldaRix.Client.Core.Diagnostics).
using System;

namespace MeldaRix.Client.Core.Diagnostics
{
    /// <summary>
    /// Marks a method whose calls are traced.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InterceptorAttribute : Attribute
    {
    }
}
