// Stands in for Prism.Navigation.INavigationParameters / NavigationParameters (Prism.Forms), written from the app's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Navigation
{
    /// <summary>
    /// Ordered key and value parameters, looked up by exact ordinal key, with typed reads that
    /// convert the stored value; unlike Prism's parameters, this interface has no Count, Keys or
    /// GetValues.
    /// </summary>
    public interface INavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; }

        void Add(string key, object value);

        bool ContainsKey(string key);

        T GetValue<T>(string key);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// Ordered key/value list handed from the navigating page to the pages left and reached.
    /// A missing key reads as null (or default), as in Prism.
    /// </summary>
    public class NavigationParameters : INavigationParameters
    {
        /// <summary>
        /// This stub can only be built empty and filled with Add, while Prism's
        /// NavigationParameters can also be built from a query string.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                {
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    {
                        return entry.Value;
                    }
                }
                return null;
            }
        }

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Any(e => string.Equals(e.Key, key, StringComparison.Ordinal));
        }

        public T GetValue<T>(string key)
        {
            TryGetValue(key, out T value);
            return value;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var entry in _entries)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal) && TryConvert(entry.Value, out value))
                {
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Takes the value as it is when it has the type, else converts simple values (e.g. "true" to bool).
        /// </summary>
        private static bool TryConvert<T>(object raw, out T value)
        {
            value = default(T);
            if (raw == null)
            {
                return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
            }
            if (raw is T typed)
            {
                value = typed;
                return true;
            }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (target.IsEnum)
                {
                    value = (T)Enum.Parse(target, raw.ToString(), true);
                    return true;
                }
                if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                {
                    value = (T)Convert.ChangeType(raw, target, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
            {
            }
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
