/*
 * Turns an int into a member of enum T, throwing ArgumentException for any value that T does not
 * name.
 */
using System;
namespace SmsTools
{
    public static class EnumHelper
    {
        /// <summary>
        /// 数字转枚举，未定义的数字抛出异常
        /// </summary>
        public static T GetEnumFromInt<T>(int value) where T : struct, Enum
        {
            if (!Enum.IsDefined(typeof(T), value))
                throw new ArgumentException(typeof(T).Name + "没有" + value);
            return (T)Enum.ToObject(typeof(T), value);
        }
    }
}
