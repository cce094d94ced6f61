/*
 * JSON naming policy: a name without an underscore gets its first character lowercased. A name
 * with one has the text before the first underscore lowercased and that underscore dropped, so
 * UserName becomes userName and API_Key becomes apiKey.
 */
using System;
using System.Text.Json;

namespace ZendeVio.Core.Middlewares
{
	public class UnderscoreNamingPolicy : JsonNamingPolicy
	{
		public override string ConvertName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				return name;
			}

			var indexOf_ = name.IndexOf('_');
			if(indexOf_ < 0)
			{
				return name.Substring(0, 1).ToLower() + name.Substring(1, (name.Length - 1));
			}

			var prefixName = name.Substring(0, indexOf_).ToLower();
			var middleName = name.Substring(indexOf_+1);
			return prefixName + middleName;
		}
	}

}
