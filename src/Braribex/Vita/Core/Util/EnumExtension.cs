using System;
using System.ComponentModel;
using System.Reflection;

namespace Braribex.Vita.Core.Util
{
    public static class EnumExtension
    {
        /// <summary>
        /// The [Description] text of an enum member, else its name.
        /// </summary>
        public static string GetDescription<T>(this T value)
            where T : Enum
        {
            var field = typeof(T).GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
