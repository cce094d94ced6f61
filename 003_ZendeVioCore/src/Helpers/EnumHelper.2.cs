/*
 * Generic reflection helpers over an enum type T: they list its values and names, parse names
 * without regard to case, and read each member's DisplayAttribute name. When the attribute names a
 * resource type, the name is resolved through it. GetDisplayValues and EnumToList build on
 * GetNames and GetDisplayValue, and GetDisplayValue turns to LookupResource for resource text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace ZendeVio.Core.Helpers
{
	public static class EnumHelper<T> where T : Enum
	{
		public class EnumList
		{
			public string Name { get; set; }
			public string Display { get; set; }
			public object Value { get; set; }
		}

		/// <summary>
		/// A default T is created only to get its type. The public static fields of an enum are its
		/// members, and each one is parsed back from its name.
		/// </summary>
		public static IList<T> GetValues()
		{
			var values = new List<T>();
			var instance = (T?)Activator.CreateInstance(typeof(T));

			foreach (var fi in instance.GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
			{
				values.Add((T)Enum.Parse(instance.GetType(), fi.Name));
			}
			return values;
		}

		/// <summary>
		/// ignoreCase is true, so "active" and "ACTIVE" both match a member named Active; an
		/// unknown name throws.
		/// </summary>
		public static T Parse(string value)
		{
			return (T)Enum.Parse(typeof(T), value, true);
		}

		public static IList<string> GetNames()
		{
			var instance = (T?)Activator.CreateInstance(typeof(T));
			return instance.GetType().GetFields(BindingFlags.Static | BindingFlags.Public).Select(x => x.Name).ToList();
		}

		public static IList<string> GetDisplayValues()
		{
			var itemList = GetNames().Select(obj => GetDisplayValue(EnumHelper<T>.Parse(obj))).ToList();
			return itemList;
		}

		/// <summary>
		/// Returns empty when the member has no DisplayAttribute. It also returns empty when no
		/// field has value's name, such as a combined flags value or an undefined number, because
		/// the null fieldInfo throws inside the try and is caught.
		/// </summary>
		public static string GetDisplayValue(T value)
		{
			var instance = (T?)Activator.CreateInstance(typeof(T));
			var fieldInfo = instance.GetType().GetField(value.ToString());

			DisplayAttribute[]? attribs;
			try
			{
				attribs = fieldInfo.GetCustomAttributes(typeof(DisplayAttribute), false) as DisplayAttribute[];
			}
			catch
			{
				return string.Empty;
			}

			if (attribs != null && attribs.Any())
			{
				if (attribs[0].ResourceType != null)
				{
					return LookupResource(attribs[0].ResourceType, attribs[0].Name);
				}
				return attribs[0].Name;
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads a public static string property named resourceKey from the resource type. A null
		/// property value yields an empty string, and a missing property returns the key itself.
		/// </summary>
		private static string LookupResource(Type resourceManagerProvider, string resourceKey)
		{
			var prop = resourceManagerProvider.GetProperty(resourceKey, BindingFlags.Static | BindingFlags.Public, null, typeof(string), Type.EmptyTypes, null);
			if (prop != null)
			{
				var val = prop.GetMethod.Invoke(null, null);
				return val?.ToString() ?? "";
			}

			return resourceKey;
		}

		/// <summary>
		/// Index i takes the i-th value from Enum.GetValues; Name and Value both come from that
		/// value, and GetNames supplies only the count.
		/// </summary>
		public static List<EnumList> EnumToList()
		{
			var list = new List<EnumList>();
			var enumList = GetNames();
			var enums = Enum.GetValues(typeof(T));
			for (var i = 0; i < enumList.Count; i++)
			{
				var enumValue = (T)enums.GetValue(i);
				string enumName = GetDisplayValue(enumValue);
				list.Add(new EnumList
				{
					Name = enumValue.ToString(),
					Value = enumValue,
					Display = enumName
				});
			}

			return list;
		}
	}
}
