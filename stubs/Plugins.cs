// Stands in for the IDE host: plug-in loading, module creation on a trigger and command dispatch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.GUI;

namespace CorePlugins
{
    public interface IPlugin
    {
        void Initialise(out List<PluginFunction> pluginCommands);
        void Unload();
    }

    public class PluginFunction
    {
        public string Id { get; }
        public string Trigger { get; }
        public string Description { get; }
        public string Type { get; }
        public Type ModuleType { get; }

        public PluginFunction(string _id, string _trigger, string _description, string _type, Type _moduleType)
        {
            Id = _id;
            Trigger = _trigger;
            Description = _description;
            Type = _type;
            ModuleType = _moduleType;
        }
    }
}

namespace CorePlugins.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleAttribute : Attribute
    {
        public ModuleAttribute(string _name, string _category) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PluginFunctionAttribute : Attribute
    {
        public string Id { get; }

        public PluginFunctionAttribute(string _id, string _trigger, string _description, string _type, Type _moduleType)
        {
            Id = _id;
        }
    }

    public interface IProvideIDE
    {
        ModulePackage Package { get; }
        void Initialise(ModulePackage _ide);
    }

    public class ModulePackage
    {
        public object[] Params { get; }
        public WindowManager WindowManager { get; }

        public ModulePackage(object[] _params, WindowManager _windowManager)
        {
            Params = _params;
            WindowManager = _windowManager;
        }
    }

    public static class PluginManager
    {
        public static WindowManager WindowManager { get; } = new WindowManager();
        public static List<PluginFunction> Functions { get; } = new List<PluginFunction>();
        private static readonly List<IProvideIDE> ms_modules = new List<IProvideIDE>();
        private static readonly List<CorePlugins.IPlugin> ms_plugins = new List<CorePlugins.IPlugin>();

        /// <summary>
        /// Initialises every plug-in of the assembly; loading it again replaces the plug-in and the functions it gave.
        /// </summary>
        public static void Load(Assembly _assembly)
        {
            foreach (var type in _assembly.GetTypes().Where(_t => typeof(CorePlugins.IPlugin).IsAssignableFrom(_t) && !_t.IsAbstract))
            {
                var plugin = (CorePlugins.IPlugin)Activator.CreateInstance(type);
                plugin.Initialise(out var functions);
                ms_plugins.RemoveAll(_p => _p.GetType() == type);
                ms_plugins.Add(plugin);
                Functions.RemoveAll(_f => functions.Any(_n => _n.Id == _f.Id));
                Functions.AddRange(functions);
            }
        }

        /// <summary>
        /// The IDE's shutdown: calls each plug-in's Unload, then forgets the plug-ins and their functions.
        /// </summary>
        public static void Unload()
        {
            foreach (var plugin in ms_plugins)
                plugin.Unload();
            ms_plugins.Clear();
            Functions.Clear();
        }

        /// <summary>
        /// Creates and initialises the module of each "create" function with this trigger.
        /// </summary>
        public static void Trigger(string _trigger, params object[] _args)
        {
            foreach (var function in Functions.Where(_f => _f.Trigger == _trigger && _f.Type == "create").ToList())
            {
                var module = (IProvideIDE)Activator.CreateInstance(function.ModuleType);
                ms_modules.Add(module);
                module.Initialise(new ModulePackage(_args, WindowManager));
            }
        }

        /// <summary>
        /// Calls the method that carries this command id on the live module that has it.
        /// </summary>
        public static void RunCommand(string _id, params object[] _args)
        {
            foreach (var module in ms_modules.ToList())
            {
                var method = module.GetType().GetMethods().FirstOrDefault(_m => _m.GetCustomAttribute<PluginFunctionAttribute>()?.Id == _id);
                if (method != null)
                {
                    method.Invoke(module, _args);
                    return;
                }
            }
        }

        public static class ResourceEditorManager
        {
            public static void DeactivateModule(Type _type, IProvideIDE _module)
            {
                if (ms_modules.Remove(_module))
                    (_module as IDisposable)?.Dispose();
            }
        }
    }
}

namespace SolbeTec.KeyboardShortcuts
{
    public interface IShortcutContext { }
}
