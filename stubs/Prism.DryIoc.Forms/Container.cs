// Stands in for Prism.DryIoc.Forms: a small container with constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Ioc;

namespace Prism.DryIoc
{
    internal class Container : IContainerRegistry, IContainerProvider
    {
        private readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();

        public IContainerRegistry Register(Type from, Type to)
        {
            registrations[from] = new Registration { Type = to };
            return this;
        }

        /// <summary>
        /// Not part of IContainerRegistry here, unlike Prism, whose registry also has
        /// RegisterSingleton and RegisterInstance, so code holding only the interface can just call
        /// Register.
        /// </summary>
        public void RegisterSingleton(Type from, Type to)
        {
            registrations[from] = new Registration { Type = to, IsSingleton = true };
        }

        public void RegisterInstance(Type type, object instance)
        {
            registrations[type] = new Registration { Instance = instance };
        }

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Type == type)
                {
                    return parameter.Instance;
                }
            }

            if (!registrations.TryGetValue(type, out var registration))
            {
                return Create(type, parameters);
            }

            lock (registration)
            {
                if (registration.Instance != null)
                {
                    return registration.Instance;
                }

                var instance = Create(registration.Type, parameters);
                if (registration.IsSingleton)
                {
                    registration.Instance = instance;
                }

                return instance;
            }
        }

        // Uses the constructor with the most parameters that can all be resolved.
        private object Create(Type type, (Type Type, object Instance)[] parameters)
        {
            var constructor = type.IsAbstract ? null : type.GetConstructors()
                .OrderByDescending(candidate => candidate.GetParameters().Length)
                .FirstOrDefault(candidate => candidate.GetParameters().All(parameter => CanResolve(parameter.ParameterType, parameters)));
            if (constructor == null)
            {
                throw new InvalidOperationException($"Cannot resolve {type}: it is not registered or has no usable constructor.");
            }

            return constructor.Invoke(constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType, parameters)).ToArray());
        }

        private bool CanResolve(Type type, (Type Type, object Instance)[] parameters)
        {
            return parameters.Any(parameter => parameter.Type == type) || registrations.ContainsKey(type)
                || (type.IsClass && !type.IsAbstract && type != typeof(string));
        }

        private class Registration
        {
            public Type Type { get; set; }

            public bool IsSingleton { get; set; }

            public object Instance { get; set; }
        }
    }
}
