// Stand-in for StyletIoC, Stylet's container, written from this repository's calls: bindings of a
// service to its implementation and constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StyletIoC
{
    public interface IStyletIoCBuilder
    {
        IBindTo Bind<TService>();
    }

    public interface IBindTo
    {
        void To<TImplementation>();
    }

    public interface IContainer
    {
        T Get<T>();
    }

    /// <summary>
    /// Builder and container in one: Get makes a new instance each time, through the public
    /// constructor with the most parameters, each resolved the same way. IContainer resolves to
    /// the container itself.
    /// </summary>
    public class StyletIoCBuilder : IStyletIoCBuilder, IContainer
    {
        private readonly Dictionary<Type, Type> bindings = new Dictionary<Type, Type>();

        public IBindTo Bind<TService>()
        {
            return new Binding(bindings, typeof(TService));
        }

        public IContainer BuildContainer()
        {
            return this;
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        private object Get(Type service)
        {
            if (service == typeof(IContainer))
            {
                return this;
            }

            var implementation = bindings.TryGetValue(service, out var bound) ? bound : service;
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"No public constructor to make {service} with");

            return constructor.Invoke(constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray());
        }

        private class Binding : IBindTo
        {
            private readonly Dictionary<Type, Type> bindings;
            private readonly Type service;

            public Binding(Dictionary<Type, Type> bindings, Type service)
            {
                this.bindings = bindings;
                this.service = service;
            }

            public void To<TImplementation>()
            {
                bindings[service] = typeof(TImplementation);
            }
        }
    }
}
