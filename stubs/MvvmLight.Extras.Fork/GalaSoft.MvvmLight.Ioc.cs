// Stand-in for the product's fork of MvvmLight Extras: GalaSoft.MvvmLight.Ioc (SimpleIoc with keyed class registrations, Register(...).WithParameter, [WithKey] and Lazy<T> parameters).
extern alias MvvmLightExtras;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonServiceLocator;
using PackageSimpleIoc = MvvmLightExtras::GalaSoft.MvvmLight.Ioc.SimpleIoc;

namespace GalaSoft.MvvmLight.Ioc
{
    public interface ISimpleIoc : IServiceLocator
    {
        Registration Register<TInterface, TClass>()
            where TInterface : class
            where TClass : class, TInterface;

        Registration Register<TClass>()
            where TClass : class;

        void Register<TClass>(Func<TClass> factory)
            where TClass : class;

        bool IsRegistered<T>();
    }

    /// <summary>
    /// Marks the constructor the container uses when a class has more than one public constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class PreferredConstructorAttribute : Attribute
    {
    }

    /// <summary>
    /// Makes the container fill a constructor parameter with the instance registered under the key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class WithKeyAttribute : Attribute
    {
        public WithKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// A class registration: WithParameter gives the value of a constructor parameter of the given
    /// type; the other parameters are resolved from the container.
    /// </summary>
    public class Registration
    {
        private readonly List<KeyValuePair<Type, Func<ISimpleIoc, object>>> parameters = new List<KeyValuePair<Type, Func<ISimpleIoc, object>>>();

        internal IEnumerable<KeyValuePair<Type, Func<ISimpleIoc, object>>> Parameters => parameters;

        public Registration WithParameter<TParameter>(Func<ISimpleIoc, TParameter> parameter)
        {
            parameters.Add(new KeyValuePair<Type, Func<ISimpleIoc, object>>(typeof(TParameter), i => parameter(i)));
            return this;
        }
    }

    /// <summary>
    /// MvvmLight's SimpleIoc (which keeps the registrations, keys and created instances) with the
    /// fork's way of building classes.
    /// </summary>
    public class SimpleIoc : ISimpleIoc
    {
        private readonly PackageSimpleIoc container = new PackageSimpleIoc();

        public Registration Register<TInterface, TClass>()
            where TInterface : class
            where TClass : class, TInterface
        {
            return Register<TInterface, TClass>(null, false);
        }

        public Registration Register<TInterface, TClass>(string key)
            where TInterface : class
            where TClass : class, TInterface
        {
            return Register<TInterface, TClass>(key, false);
        }

        public Registration Register<TInterface, TClass>(bool autoStart)
            where TInterface : class
            where TClass : class, TInterface
        {
            return Register<TInterface, TClass>(null, autoStart);
        }

        public Registration Register<TClass>()
            where TClass : class
        {
            return Register<TClass, TClass>(null, false);
        }

        public void Register<TClass>(Func<TClass> factory)
            where TClass : class
        {
            container.Register(factory);
        }

        public void Register<TClass>(Func<TClass> factory, string key)
            where TClass : class
        {
            container.Register(factory, key);
        }

        public bool IsRegistered<T>()
        {
            return container.IsRegistered<T>();
        }

        public object GetService(Type serviceType)
        {
            return container.GetService(serviceType);
        }

        public object GetInstance(Type serviceType)
        {
            return container.GetInstance(serviceType);
        }

        public object GetInstance(Type serviceType, string key)
        {
            return container.GetInstance(serviceType, key);
        }

        public IEnumerable<object> GetAllInstances(Type serviceType)
        {
            return container.GetAllInstances(serviceType);
        }

        public TService GetInstance<TService>()
        {
            return container.GetInstance<TService>();
        }

        public TService GetInstance<TService>(string key)
        {
            return container.GetInstance<TService>(key);
        }

        public IEnumerable<TService> GetAllInstances<TService>()
        {
            return container.GetAllInstances<TService>();
        }

        private Registration Register<TInterface, TClass>(string key, bool autoStart)
            where TInterface : class
            where TClass : class, TInterface
        {
            var constructor = GetConstructor(typeof(TClass));
            var registration = new Registration();
            Func<TInterface> factory = () => (TInterface)Build(constructor, registration);

            if (key == null)
            {
                container.Register(factory);
            }
            else
            {
                container.Register(factory, key);
            }

            if (autoStart)
            {
                GetInstance<TInterface>(key);
            }

            return registration;
        }

        private static ConstructorInfo GetConstructor(Type type)
        {
            var constructors = type.GetConstructors();
            if (constructors.Length == 1)
            {
                return constructors[0];
            }

            var preferred = constructors.FirstOrDefault(c => c.IsDefined(typeof(PreferredConstructorAttribute), false));
            if (preferred == null)
            {
                throw new ActivationException($"Cannot register {type.FullName}: it needs one public constructor or one marked [PreferredConstructor].");
            }

            return preferred;
        }

        private object Build(ConstructorInfo constructor, Registration registration)
        {
            var given = registration.Parameters.ToList();
            var arguments = constructor.GetParameters().Select(p =>
            {
                var match = given.FirstOrDefault(g => p.ParameterType.IsAssignableFrom(g.Key));
                if (match.Value != null)
                {
                    given.Remove(match);
                    return match.Value(this);
                }

                var withKey = p.GetCustomAttribute<WithKeyAttribute>();
                return withKey != null ? GetInstance(p.ParameterType, withKey.Key) : Resolve(p.ParameterType);
            }).ToArray();

            return constructor.Invoke(arguments);
        }

        private object Resolve(Type type)
        {
            // A Lazy<T> parameter resolves T from the container when its value is first read.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Lazy<>))
            {
                return GetType().GetMethod(nameof(MakeLazy), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(this, null);
            }

            return GetInstance(type);
        }

        private Lazy<T> MakeLazy<T>()
        {
            return new Lazy<T>(() => GetInstance<T>());
        }
    }

    /// <summary>
    /// The container set as the locator through CommonServiceLocator.ServiceLocator.SetLocatorProvider.
    /// </summary>
    public static class ServiceLocator
    {
        public static ISimpleIoc Current => (ISimpleIoc)CommonServiceLocator.ServiceLocator.Current;

        public static TService GetInstance<TService>(string key)
        {
            return Current.GetInstance<TService>(key);
        }
    }
}
