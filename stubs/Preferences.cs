// Stands in for the IDE host: its preferences, kept in the registered objects' properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolbeTec.Core.Utils.Preferences
{
    public enum ePrefType
    {
        String,
        Directory,
        ComboBox,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrefsAttribute : Attribute
    {
        public string Id { get; }

        public PrefsAttribute(string _id, int _order, string _name, string _localisationKey, ePrefType _type, params string[] _options)
        {
            Id = _id;
        }

        public PrefsAttribute(string _id, string _name, string _localisationKey, ePrefType _type, params string[] _options)
        {
            Id = _id;
        }
    }

    public static class PreferencesManager
    {
        public static WeakEvent<Action<List<string>>> OnChange { get; } = new WeakEvent<Action<List<string>>>();
        public static WeakEvent<Action> OnLoaded { get; } = new WeakEvent<Action>();

        private static readonly Dictionary<string, (object owner, PropertyInfo property)> ms_prefs = new Dictionary<string, (object, PropertyInfo)>();

        public static void Register(Type _type)
        {
            var prefs = Activator.CreateInstance(_type);
            foreach (var property in _type.GetProperties())
            {
                var attribute = property.GetCustomAttribute<PrefsAttribute>();
                if (attribute != null)
                    ms_prefs[attribute.Id] = (prefs, property);
            }
        }

        public static void Unregister(Type _type)
        {
            foreach (var id in ms_prefs.Where(_p => _p.Value.owner.GetType() == _type).Select(_p => _p.Key).ToList())
                ms_prefs.Remove(id);
        }

        public static T Get<T>(string _id, bool _projectSetting)
        {
            return ms_prefs.TryGetValue(_id, out var pref) ? (T)pref.property.GetValue(pref.owner) : default;
        }

        /// <summary>
        /// What the host's preferences window does when the user changes one.
        /// </summary>
        public static void Set(string _id, object _value)
        {
            var pref = ms_prefs[_id];
            pref.property.SetValue(pref.owner, _value);
            OnChange.Throw(new List<string> { _id });
        }
    }
}
