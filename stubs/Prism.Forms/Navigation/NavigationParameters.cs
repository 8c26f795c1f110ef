// Stands in for Prism.Forms: navigation parameters.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Prism.Navigation
{
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        int Count { get; }

        object this[string key] { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// Unlike Prism's NavigationParameters, there is no constructor that parses a query string, so
    /// entries arrive only through Add.
    /// </summary>
    public class NavigationParameters : INavigationParameters
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public int Count => entries.Count;

        // Null when the key is missing.
        public object this[string key] => entries.Find(entry => entry.Key == key).Value;

        public void Add(string key, object value)
        {
            entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key) => entries.Exists(entry => entry.Key == key);

        // Default when the key is missing; InvalidCastException when the value does not convert.
        public T GetValue<T>(string key)
        {
            if (!ContainsKey(key))
            {
                return default;
            }

            if (!TryConvert(this[key], typeof(T), out var value))
            {
                throw new InvalidCastException($"Navigation parameter '{key}' cannot be converted to {typeof(T)}.");
            }

            return (T)value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            if (ContainsKey(key) && TryConvert(this[key], typeof(T), out var converted))
            {
                value = (T)converted;
                return true;
            }

            value = default;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Null gives the default; then the value itself when it fits, an enum by name or number, or Convert.ChangeType.
        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = value == null && type.IsValueType ? Activator.CreateInstance(type) : value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
            {
                return true;
            }

            try
            {
                if (target.IsEnum)
                {
                    result = value is string name ? Enum.Parse(target, name) : Enum.ToObject(target, value);
                    return true;
                }

                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    result = Convert.ChangeType(value, target);
                    return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
            }

            return false;
        }
    }
}
