// Stand-in for AutoNotifier: the attributes and interface that mark notifying properties and commands.
using System;

namespace AutoNotifier
{
    public interface IAutoNotifier
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoCommandAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoNotifierChangedAttribute : Attribute
    {
        public AutoNotifierChangedAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }
}
