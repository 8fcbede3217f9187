// Stand-in for Xamarin.Forms (DependencyService, DependencyAttribute, ExportRendererAttribute and their registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementor)
        {
            Implementor = implementor;
        }

        public Type Implementor { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        public Type Handler { get; }
        public Type Target { get; }
    }

    internal static class Registrar
    {
        static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly>();
        internal static readonly List<Type> Implementors = new List<Type>();
        internal static readonly Dictionary<Type, Type> Renderers = new Dictionary<Type, Type>();

        internal static void RegisterAssemblies(IEnumerable<Assembly> assemblies)
        {
            lock (Implementors)
            {
                foreach (Assembly assembly in assemblies.Where(a => Assemblies.Add(a)))
                {
                    foreach (DependencyAttribute dependency in assembly.GetCustomAttributes<DependencyAttribute>())
                    {
                        Implementors.Add(dependency.Implementor);
                    }
                    foreach (ExportRendererAttribute renderer in assembly.GetCustomAttributes<ExportRendererAttribute>())
                    {
                        Renderers[renderer.Handler] = renderer.Target;
                    }
                }
            }
        }

        internal static Type GetRendererType(Type elementType)
        {
            for (Type type = elementType; type != null; type = type.BaseType)
            {
                if (Renderers.TryGetValue(type, out Type renderer))
                {
                    return renderer;
                }
            }
            return null;
        }
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        /// <summary>
        /// Takes no fetch-target argument: each implementor is created once and cached, so every
        /// call returns the same shared instance, as with the Xamarin.Forms default global-instance
        /// fetch, but there is no way to ask for a new instance.
        /// </summary>
        public static T Get<T>() where T : class
        {
            lock (Registrar.Implementors)
            {
                Type implementor = Registrar.Implementors.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (implementor == null)
                {
                    return null;
                }
                if (!Instances.TryGetValue(implementor, out object instance))
                {
                    instance = Activator.CreateInstance(implementor, true);
                    Instances[implementor] = instance;
                }
                return (T)instance;
            }
        }
    }
}
