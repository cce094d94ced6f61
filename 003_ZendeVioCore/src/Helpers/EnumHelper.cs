/*
 * Generic helpers that read an enum type T by reflection: its member names and values,
 * case-insensitive parsing, and each member's DisplayAttribute text, optionally resolved through a
 * static resource property. GetNames and GetValues walk the type's public static fields,
 * GetDisplayValue looks up the field of one value, and GetDisplayValues and EnumToList combine
 * these to list every member with its display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    ///  Obtain the enumeration DisplayName
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class EnumHelper<T> where T : Enum
    {
        public static IList<T> GetValues()
        {
            List<T> result = new List<T>();
            // Activator yields the zero value of T; it is used only to reach the enum's Type.
            T e = (T)Activator.CreateInstance(typeof(T));
            // An enum's public static fields are its named members, so each field name parses back
            // to one member, case-sensitively.
            foreach (FieldInfo fi in e.GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                result.Add((T)Enum.Parse(e.GetType(), fi.Name, false));
            }
            return result;
        }
        public static T Parse(string value)
        {
            // ignoreCase is true, so "active" and "ACTIVE" parse alike.
            return (T)Enum.Parse(typeof(T), value, true);
        }
        public static IList<string> GetNames()
        {
            T e = (T)Activator.CreateInstance(typeof(T));
            return e.GetType().GetFields(BindingFlags.Static | BindingFlags.Public).Select(x => x.Name).ToList();
        }
        public static IList<string> GetDisplayValues()
        {
            return GetNames().Select(obj => GetDisplayValue(Parse(obj))).ToList();
        }
        /// <summary>
        /// Obtain the enumeration DisplayName
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDisplayValue(T value)
        {
            T e = (T)Activator.CreateInstance(typeof(T));
            // An undefined number or combined flag has no field of its own, so fieldInfo is null
            // and the next call throws, which the catch turns into an empty string.
            var fieldInfo = e.GetType().GetField(value.ToString());
            DisplayAttribute[] attributes;
            try
            {
                attributes = fieldInfo.GetCustomAttributes(typeof(DisplayAttribute), false) as DisplayAttribute[];
            }
            catch
            {//If the value does not match any value in the Enum,an error will be reported directly Catch is used to avoid the error
                return string.Empty;
            }
            // A member without DisplayAttribute yields an empty string, not its name; with a
            // ResourceType the Name is used as a resource key.
            if (attributes == null || !attributes.Any())
            {
                return string.Empty;
            }
            //DisplayAttribute has be used.
            return attributes[0].ResourceType != null ? LookupResource(attributes[0].ResourceType, attributes[0].Name) : (attributes.Length == 0 ? value.ToString() : attributes[0].Name);
        }

        private static string LookupResource(Type resourceManagerProvider, string resourceKey)
        {
            PropertyInfo propertyInfo = resourceManagerProvider.GetProperty(resourceKey, BindingFlags.Static | BindingFlags.Public, null, typeof(String), new Type[0], null);
            if (propertyInfo != null)
            {
                return propertyInfo.GetMethod.Invoke(null, null)?.ToString() ?? string.Empty;
            }
            // Without a matching public static string property, the key itself is returned.
            return resourceKey;
        }

        public static List<EnumList> EnumToList()
        {
            List<EnumList> ltEnum = new List<EnumList>();
            IList<string> ltName = GetNames();
            // Names and values are paired by index; Name comes from the value itself, so it
            // matches Value.
            Array ltVal = Enum.GetValues(typeof(T));
            for (int i = 0; i < ltName.Count; i++)
            {
                var value = (T)ltVal.GetValue(i);
                var description = GetDisplayValue(value);

                ltEnum.Add(new EnumList() { Name = value.ToString(), Value = value, Display = description });
            }
            return ltEnum;
        }
        public class EnumList
        {
            public string Name { get; set; }
            public string Display { get; set; }
            public object Value { get; set; }
        }

    }
}
