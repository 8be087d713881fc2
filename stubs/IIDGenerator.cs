// 替身: 代替外部包 Garretor.Distributed.ID 的 ID 生成器接口, 只含总线调用的成员.
namespace Garretor.Distributed.ID
{
    /// <summary>
    /// ID生成器
    /// </summary>
    /// <typeparam name="T">ID类型</typeparam>
    public interface IIDGenerator<T>
    {
        /// <summary>
        /// 生成下一个ID
        /// </summary>
        T NextId();
    }
}
