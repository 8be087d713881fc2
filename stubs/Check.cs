// 替身: 代替外部包 Garretor 的参数检查工具, 只含总线调用的成员.
using System;

namespace Garretor
{
    /// <summary>
    /// 参数检查
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// 值为null时抛出ArgumentNullException
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="name">参数名</param>
        public static void NotNull(object value, string name)
        {
            if (value is null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
