using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace ZendeVio.Core.Helpers
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's number, e.g. OrderAddress.Elevator.無電梯 gives 200.
        /// </summary>
        public static int GetPagerInt(this Enum value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// The member's Display name or Description, else the member name.
        /// </summary>
        public static string GetPagerDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DisplayAttribute>()?.GetName()
                ?? field?.GetCustomAttribute<DescriptionAttribute>()?.Description
                ?? value.ToString();
        }
    }
}
