// 替身: 代替外部包 Garretor.Retries 的重试工具, 只含总线调用的成员.
using System;
using System.Threading.Tasks;

namespace Garretor.Retries
{
    /// <summary>
    /// 重试
    /// </summary>
    public static class Retry
    {
        /// <summary>
        /// 执行一次, 结果不成功时最多再重试 retryTimes 次, 返回最后一次的结果
        /// </summary>
        /// <param name="action">操作</param>
        /// <param name="success">结果是否成功</param>
        /// <param name="retryTimes">重试次数</param>
        public static async Task<T> ExecuteAsync<T>(Func<Task<T>> action, Func<T, bool> success, int retryTimes)
        {
            var result = await action();

            for (var i = 0; i < retryTimes && !success(result); i++)
            {
                result = await action();
            }

            return result;
        }
    }
}
