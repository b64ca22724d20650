// Stand-in for the host platform's container, keys and API attributes (Unibase.Dependency,
// Unibase.Platform.Keys, Unibase.Platform.DataSources.Attributes).
using System;
using System.Collections.Generic;

namespace Unibase.Dependency
{
    public interface IUnibaseContainer
    {
        void RegisterType<TFrom, TTo>() where TTo : TFrom;
    }

    public interface IDependencyProvider
    {
        void BuildContainer(IUnibaseContainer container);
    }

    /// <summary>The host's container: each resolve makes a new instance of the registered type.</summary>
    public class UnibaseContainer : IUnibaseContainer
    {
        internal readonly Dictionary<Type, Type> Types = new Dictionary<Type, Type>();
        public void RegisterType<TFrom, TTo>() where TTo : TFrom => Types[typeof(TFrom)] = typeof(TTo);
    }

    public static class DependencyConfig
    {
        public static UnibaseContainer Container { get; } = new UnibaseContainer();

        public static T Resolve<T>() => (T)Resolve(typeof(T));

        public static object Resolve(Type type)
        {
            if (!Container.Types.TryGetValue(type, out var impl))
                throw new InvalidOperationException("Nothing is registered for " + type.FullName);
            return Activator.CreateInstance(impl, true);
        }
    }
}

namespace Unibase.Platform.Keys
{
    public enum ModuleType { Service, App, Module }
    public enum UniqueType { ActionProvider, App, IntegrationProvider }

    public class UniqueKey
    {
        public UniqueKey() { }
        public UniqueKey(string company, ModuleType moduleType, string module, string app, UniqueType uniqueType, string name)
        {
            Identifier = string.Join(".", company, moduleType, module, app, uniqueType, name);
            Name = name;
        }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public override string ToString() => Identifier;
    }
}

namespace Unibase.Platform.DataSources.Attributes
{
    public abstract class ApiMethodAttribute : Attribute
    {
        public string ApiName { get; set; }
        public string AppName { get; set; }
        public string Description { get; set; }
        public string UniqueName { get; set; }
        public string MethodName { get; set; }
        public string ModuleName { get; set; }
        public string PackageName { get; set; }
        public string ParamName1 { get; set; }
        public string ParamName2 { get; set; }
        public string ParamName3 { get; set; }
        public string ParamName4 { get; set; }
        public string ParamName5 { get; set; }
        public string[] ParamNames => new[] { ParamName1, ParamName2, ParamName3, ParamName4, ParamName5 };
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SelectMethodAttribute : ApiMethodAttribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionMethodAttribute : ApiMethodAttribute { }
}
