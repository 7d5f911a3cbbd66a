// Stands in for MvvmCross: a container of lazy singletons that builds objects by constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MvvmCross.IoC
{
    public class MvxIoCContainer
    {
        private readonly Dictionary<Type, Lazy<object>> _singletons = new Dictionary<Type, Lazy<object>>();

        public void RegisterSingleton(Type interfaceType, Lazy<object> instance)
        {
            lock (_singletons)
            {
                _singletons[interfaceType] = instance;
            }
        }

        public void RegisterSingleton<TInterface>(TInterface instance)
        {
            RegisterSingleton(typeof(TInterface), new Lazy<object>(() => instance));
        }

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TType : TInterface
        {
            RegisterSingleton(typeof(TInterface), new Lazy<object>(() => IoCConstruct(typeof(TType))));
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            Lazy<object> instance;
            lock (_singletons)
            {
                if (!_singletons.TryGetValue(type, out instance))
                {
                    // An unregistered type throws InvalidOperationException in this stub;
                    // MvvmCross throws its own MvxIoCResolveException.
                    throw new InvalidOperationException("No type is registered for " + type.FullName);
                }
            }
            return instance.Value;
        }

        /// <summary>
        /// Calls the constructor with the most parameters, each resolved from the container.
        /// </summary>
        public object IoCConstruct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }
}
