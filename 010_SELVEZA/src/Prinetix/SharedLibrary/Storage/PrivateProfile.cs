/*
 * Keeps named settings in one Hashtable that the getters, setters, Clone and the XML methods
 * share; only SetProperty raises PropertyChanged. Typed getters fall back to their default when
 * the key is missing, holds null, or its value does not convert.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Prinetix.SharedLibrary.Storage
{
    /// <summary>
    /// An object that writes itself into an XML element and reads a copy back from one.
    /// </summary>
    public interface IXmlConvertable
    {
        XmlElement ToXmlElement(XmlDocument document);
        object FromXmlElement(XmlElement element);
    }

    public interface IPrivateProfile : IXmlConvertable
    {
        IPrivateProfile Clone();
    }

    public class PrivateProfileEventArgs : EventArgs
    {
        public PrivateProfileEventArgs(string key, object oldValue, object newValue)
        {
            Key = key;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string Key { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public delegate void PrivateProfileEventHandler(object sender, PrivateProfileEventArgs e);

    /// <summary>
    /// Named settings kept as &lt;PrivateProfile&gt;&lt;Property Key="name"&gt;value&lt;/Property&gt;...; values read
    /// back from XML are text, which the typed getters convert (an int[] as comma-separated numbers).
    /// </summary>
    public class PrivateProfile : IPrivateProfile
    {
        private const string RootName = "PrivateProfile";
        private const string PropertyName = "Property";
        private const string KeyName = "Key";

        /// <summary>
        /// Keys are strings; values keep whatever type was set until a load from XML replaces them
        /// with strings.
        /// </summary>
        private Hashtable properties = new Hashtable();

        public event PrivateProfileEventHandler PropertyChanged;

        public object GetProperty(string key)
        {
            return properties[key];
        }

        /// <summary>
        /// Unlike the typed overloads, a key present with a null value returns null here rather
        /// than the default.
        /// </summary>
        public object GetProperty(string key, object defaultValue)
        {
            return properties.ContainsKey(key) ? properties[key] : defaultValue;
        }

        public int GetProperty(string key, int defaultValue) { return Get(key, defaultValue); }
        public bool GetProperty(string key, bool defaultValue) { return Get(key, defaultValue); }
        public short GetProperty(string key, short defaultValue) { return Get(key, defaultValue); }
        public byte GetProperty(string key, byte defaultValue) { return Get(key, defaultValue); }
        public float GetProperty(string key, float defaultValue) { return Get(key, defaultValue); }
        public double GetProperty(string key, double defaultValue) { return Get(key, defaultValue); }
        public string GetProperty(string key, string defaultValue) { return Get(key, defaultValue); }

        public Enum GetProperty(string key, Enum defaultValue)
        {
            object value = properties[key];
            if (value == null)
                return defaultValue;
            try
            {
                // Enum.Parse takes a member name, case-sensitively, or a number; "7" parses even
                // when no member has that value, while an unknown name falls back to the default.
                return (Enum)Enum.Parse(defaultValue.GetType(), value.ToString());
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }

        public int[] GetProperty(string key, int[] defaultValue)
        {
            object value = properties[key];
            // A stored array is returned itself, not a copy, so changing it changes the profile
            // without an event.
            if (value is int[])
                return (int[])value;
            if (value == null)
                return defaultValue;
            try
            {
                // "1, 2,,3" gives {1, 2, 3}: empty entries are dropped and int.Parse accepts
                // surrounding spaces; an empty text gives an empty array, not the default. Only a
                // FormatException falls back.
                return value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        private T Get<T>(string key, T defaultValue)
        {
            object value = properties[key];
            if (value == null)
                return defaultValue;
            try
            {
                // The invariant culture makes "1.5" read as 1.5 on any machine; a stored double
                // converts to int by rounding half to even, so 2.5 gives 2.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                // Text such as "abc" for an int, or "300" for a byte, returns the default; any
                // other exception propagates.
                if (e is FormatException || e is InvalidCastException || e is OverflowException)
                    return defaultValue;
                throw;
            }
        }

        /// <summary>
        /// The event fires even when the value is unchanged; OldValue is null for a new key, and
        /// handlers run after the store, so they read the new value.
        /// </summary>
        public void SetProperty(string key, object val)
        {
            object oldValue = properties[key];
            properties[key] = val;
            OnPropertyChanged(new PrivateProfileEventArgs(key, oldValue, val));
        }

        /// <summary>
        /// Removing raises no PropertyChanged, and a missing key is ignored.
        /// </summary>
        public void RemoveProperty(string key)
        {
            properties.Remove(key);
        }

        /// <summary>
        /// The live table is returned; changes made through it raise no event.
        /// </summary>
        public Hashtable GetHashTable()
        {
            return properties;
        }

        public void OnPropertyChanged(PrivateProfileEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        public IPrivateProfile Clone()
        {
            PrivateProfile copy = new PrivateProfile();
            // Hashtable.Clone is shallow: both profiles share value objects such as int arrays,
            // and event subscribers are not copied.
            copy.properties = (Hashtable)properties.Clone();
            return copy;
        }

        public XmlElement ToXmlElement(XmlDocument document)
        {
            XmlElement root = document.CreateElement(RootName);
            // Elements come out in Hashtable order, which need not be the order the keys were set.
            foreach (DictionaryEntry entry in properties)
            {
                XmlElement property = document.CreateElement(PropertyName);
                property.SetAttribute(KeyName, entry.Key.ToString());
                // An int[] {1, 2, 3} becomes "1,2,3"; other values use invariant-culture text, so
                // null writes an empty string and an enum writes its name.
                property.InnerText = entry.Value is int[]
                    ? string.Join(",", ((int[])entry.Value).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray())
                    : Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                root.AppendChild(property);
            }
            return root;
        }

        public object FromXmlElement(XmlElement element)
        {
            PrivateProfile profile = new PrivateProfile();
            profile.SetValueFromXmlElement(element);
            return profile;
        }

        /// <summary>
        /// Adds the properties the element holds to this profile.
        /// </summary>
        public void SetValueFromXmlElement(XmlElement element)
        {
            // GetElementsByTagName finds Property elements at any depth below the element; a
            // repeated Key overwrites the earlier one, keys already present stay, and no
            // PropertyChanged is raised.
            foreach (XmlElement property in element.GetElementsByTagName(PropertyName))
                properties[property.GetAttribute(KeyName)] = property.InnerText;
        }
    }
}
