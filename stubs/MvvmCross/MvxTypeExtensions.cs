// Stands in for MvvmCross: registers a set of types under their interfaces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MvvmCross.IoC
{
    public static class MvxTypeExtensions
    {
        public static IEnumerable<Type> EndingWith(this IEnumerable<Type> types, string suffix)
        {
            return types.Where(t => t.Name.EndsWith(suffix));
        }

        public static IEnumerable<KeyValuePair<Type[], Type>> AsInterfaces(this IEnumerable<Type> types)
        {
            return types.Select(t => new KeyValuePair<Type[], Type>(t.GetInterfaces(), t));
        }

        /// <summary>
        /// Each type is created once, on first request, under whichever of its interfaces is asked for.
        /// </summary>
        public static void RegisterAsLazySingleton(this IEnumerable<KeyValuePair<Type[], Type>> pairs)
        {
            foreach (var pair in pairs)
            {
                var instance = new Lazy<object>(() => Mvx.IoCProvider.IoCConstruct(pair.Value));
                foreach (var interfaceType in pair.Key)
                {
                    Mvx.IoCProvider.RegisterSingleton(interfaceType, instance);
                }
            }
        }
    }
}
