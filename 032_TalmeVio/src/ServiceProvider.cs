/*
 * Wraps one static Autofac container behind a process-wide ServiceProvider.Current, resolving
 * instances by type or by name, with optional constructor arguments. The static constructor builds
 * an empty container. Each static Register method fills a throwaway ContainerBuilder and merges it
 * into that container through RegisterTypes, so registrations must happen before the resolves that
 * depend on them. On every call, wrapper parameters are converted into Autofac parameters, and
 * bare object arguments become typed parameters keyed by their runtime type. BeginLifetimeScope
 * returns a child provider that can only resolve and should be disposed.
 */
using Autofac;
using Autofac.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio
{
    public class ServiceProvider : IServiceProvider
    {
        /// <summary>
        /// Shared by every instance and static member; it is never replaced, only extended in place
        /// by RegisterTypes, so each resolve sees every registration made so far.
        /// </summary>
        static private IContainer _container;

        public static ServiceProvider Current {  get; private set; } 

        static ServiceProvider()
        {
            // An empty container exists up front so that Update always has a target; resolving an
            // unregistered service throws from Resolve, while ResolveOptional returns null.
            _container = new ContainerBuilder().Build();
            Current= new ServiceProvider();
        }

        public T GetInstance<T>()
        {
            // Throws if T has no nameless registration; TryGetInstance is the non-throwing way to
            // check.
            return _container.Resolve<T>();
        }

        public T GetInstance<T>(params Parameter[] parameters)
        {
            return GetInstance<T>(parameters.AsEnumerable());
        }

        public T GetInstance<T>(IEnumerable<Parameter> parameters)
        {
            return _container.Resolve<T>(Parameter.Convert(parameters));
        }

        public T GetInstance<T>(params object[] parameters)
        {
            return GetInstance<T>(parameters.AsEnumerable());
        }

        public T GetInstance<T>(IEnumerable<object> parameters)
        {
            // The parameter type comes from p.GetType(), so a List<int> argument becomes a
            // TypedParameter for List<int>. That will not match a constructor parameter declared
            // as IEnumerable<int>; TypedParameter.Create<T> covers that case. A null element
            // throws when Convert enumerates this sequence.
            var param=parameters.Select(p=> new TypedParameter(p.GetType(), p));
            return GetInstance<T>(param);
        }

        /// <summary>
        /// With a single string argument, overload resolution picks this method over params
        /// object[], so that string is read as a registration name rather than as a constructor
        /// argument.
        /// </summary>
        public T GetInstance<T>(string name)
        {
            return _container.ResolveNamed<T>(name);
        }

        public T GetInstance<T>(string name, params ServiceProvider.Parameter[] parameters)
        {
            return GetInstance<T>(name, parameters.AsEnumerable());
        }

        public T GetInstance<T>(string name, IEnumerable<ServiceProvider.Parameter> parameters)
        {
            return _container.ResolveNamed<T>(name, ServiceProvider.Parameter.Convert(parameters));
        }
        public T GetInstance<T>(string name, params object[] parameters)
        {
            return GetInstance<T>(name, parameters.AsEnumerable());
        }

        public T GetInstance<T>(string name, IEnumerable<object> parameters)
        {
            var param = parameters.Select(p => new ServiceProvider.TypedParameter(p.GetType(), p));
            return GetInstance<T>(name, param);
        }
        public bool TryGetInstance<T>(out T instance)
            where T : class
        {
            // The class constraint lets null signal that no registration was found; the bool
            // result is simply that null check.
            instance = _container.ResolveOptional<T>();
            return instance != null;
        }

        public bool TryGetInstance<T>(out T instance, params Parameter[] parameters)
             where T : class
        {
            return TryGetInstance<T>(out instance, parameters.AsEnumerable());
        }

        public bool TryGetInstance<T>(out T instance, IEnumerable<Parameter> parameters)
            where T : class
        {
            instance = _container.ResolveOptional<T>(Parameter.Convert(parameters));
            return instance != null;
        }
        public bool TryGetInstance<T>(string name, out T instance)
             where T : class
        {
            instance = _container.ResolveOptionalNamed<T>(name);
            return instance != null;
        }

        public bool TryGetInstance<T>(string name, out T instance, params ServiceProvider.Parameter[] parameters)
             where T : class
        {
            return TryGetInstance<T>(name,out instance, parameters.AsEnumerable());
        }

        public bool TryGetInstance<T>(string name, out T instance, IEnumerable<ServiceProvider.Parameter> parameters)
            where T : class
        {
            instance = _container.ResolveOptionalNamed<T>(name, ServiceProvider.Parameter.Convert(parameters));
            return instance != null;
        }

        /// <summary>
        /// Exposes only the plain and named resolves of a nested Autofac lifetime scope; disposing
        /// it ends the scope along with the disposable instances the scope created.
        /// </summary>
        private class ChildScope:IServiceProvider, IDisposable
        {
            private readonly ILifetimeScope _scope;

            public ChildScope(ILifetimeScope scope)
            {
                _scope=scope;
            }

            public T GetInstance<T>()
            {
                return _scope.Resolve<T>();
            }

            public T GetInstance<T>(string name)
            {
                return _scope.ResolveNamed<T>(name);
            }

            public void Dispose()
            {
                _scope.Dispose();
            }

        }

        /// <summary>
        /// ChildScope is private, so callers can dispose the result only by casting it to
        /// IDisposable.
        /// </summary>
        public IServiceProvider BeginLifetimeScope()
        {
            return new ChildScope(_container.BeginLifetimeScope());
        }

        public abstract class Parameter
        {
            /// <summary>
            /// Copies everything into a list before resolution starts, so an unsupported subclass
            /// of the public abstract Parameter fails here with NotImplementedException rather than
            /// partway through building an object.
            /// </summary>
            internal static IEnumerable<Autofac.Core.Parameter> Convert(IEnumerable<ServiceProvider.Parameter> parameters)
            {
                var list = new List<Autofac.Core.Parameter>();
                foreach (var parameter in parameters)
                {
                    if (parameter is ServiceProvider.NamedParameter)
                    {
                        var named = parameter as ServiceProvider.NamedParameter;
                        // A NamedParameter matches a constructor parameter by its declared
                        // parameter name.
                        list.Add(new Autofac.NamedParameter(named.Name, named.Value));
                    }
                    else if (parameter is ServiceProvider.TypedParameter)
                    {
                        var typed = parameter as ServiceProvider.TypedParameter;
                        list.Add(new Autofac.TypedParameter(typed.Type, typed.Value));
                    }
                    else
                    {
                        throw new NotImplementedException("Unknown parameter type:" + parameter.GetType().FullName);
                    }
                }
                return list;
            }
        }

        public class NamedParameter : ServiceProvider.Parameter
        {
            public string Name { get; private set; }
            public object Value { get; private set; }

            public NamedParameter(string name, object value)
            {
                Name = name;
                Value = value;
            }
        }

        public class TypedParameter : ServiceProvider.Parameter
        {
            public Type Type { get; protected set; }
            public object Value { get; protected set; }
            public TypedParameter(Type type, object value)
            {
                Type = type;
                Value = value;
            }

            /// <summary>
            /// Uses the compile-time T instead of the runtime type, so
            /// Create&lt;IEnumerable&lt;int&gt;&gt;(list) matches an IEnumerable&lt;int&gt;
            /// constructor parameter where the object overloads would produce List&lt;int&gt;.
            /// </summary>
            public static TypedParameter Create<T>(T value)
            {
                return new TypedParameter(typeof(T), value);
            }
        }

        public static void RegisterTypes(ContainerBuilder builder)
        {
            // Update merges the builder's registrations into the existing container in place,
            // which keeps _container and Current valid. Every Register method funnels through
            // here.
            builder.Update(_container);
        }


        public static void RegisterType<TInstance>(string name=null)
        {
            RegisterType<TInstance, TInstance>(name);
        }

        public static void RegisterType<TInterface, TInstance>(string name=null)
        {
            var builder = new ContainerBuilder();

            // A named registration is keyed only by that name, so the nameless GetInstance
            // overloads cannot resolve it, and the reverse holds as well.
            if (name == null)
            {
                // With Autofac's default lifetime, every resolve constructs a new TInstance.
                builder.RegisterType<TInstance>().As<TInterface>();
            }
            else
            {
                builder.RegisterType<TInstance>().Named<TInterface>(name);
            }
            RegisterTypes(builder);
        }

        public static void RegisterSingleton<TInstance>(TInstance instance,string name=null)
            where TInstance:class
        {
            RegisterSingleton<TInstance, TInstance>(instance, name);
        }

        public static void RegisterSingleton<TInterface, TInstance>(TInstance instance, string name = null)
            where TInstance : class, TInterface
        {
            var builder = new ContainerBuilder();
            if (name==null)
            {
                // Every resolve returns this same object, including resolves from child scopes.
                builder.RegisterInstance(instance).As<TInterface>();
            }
            else
            {   
                builder.RegisterInstance(instance).Named<TInterface>(name);
            }
            RegisterTypes(builder);
        }

        public static void RegisterLambda<T>(Func<T> func, string name=null)
        {
            var builder=new ContainerBuilder();

            if (name == null)
            {
                // The delegate runs on every resolve; the Autofac context and any parameters
                // passed to GetInstance are ignored.
                builder.Register(ctx => func.Invoke()).As<T>();
            }
            else
            {
                builder.Register(ctx => func.Invoke()).Named<T>(name);
            }


            RegisterTypes(builder);
        }

        /// <summary>
        /// Hands the factory registered through RegisterLambda(Func&lt;Parameters, T&gt;) the
        /// arguments of the current resolve. Named and TypedAs look up the NamedParameter and
        /// TypedParameter values that Convert produces. Positional looks for Autofac positional
        /// parameters, which Convert never creates.
        /// </summary>
        public class Parameters
        {
            private IEnumerable<Autofac.Core.Parameter> _parameters;

            public Parameters(IEnumerable<Autofac.Core.Parameter> parameters)
            {
                _parameters=parameters;
            }

            public T Named<T>(string name)
            {
                return _parameters.Named<T>(name);
            }

            public T Positional<T>(int position) 
            {
                return _parameters.Positional<T>(position);
            }
            public T TypedAs<T>()
            {
                return _parameters.TypedAs<T>();
            }
        }

        public static void RegisterLambda<T>(Func<Parameters, T> func, string name=null)
        {
            var builder = new ContainerBuilder();


            if (name == null)
            {
                // ps holds the resolve-time arguments. For example, GetInstance<Foo>(new
                // NamedParameter("id", 5)) reaches this factory, and Named<int>("id") inside it
                // yields 5.
                builder.Register((ctx, ps) => func.Invoke(new Parameters(ps))).As<T>();
            }
            else
            {
                builder.Register((ctx,ps) => func.Invoke(new Parameters(ps))).Named<T>(name);
            }


            RegisterTypes(builder);
        }

    }
}
