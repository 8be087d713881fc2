// 替身: 代替外部包 Garretor.TimeSetters 的定时器接口; 总线不调用它的成员, 故为空.
namespace Garretor.TimeSetters
{
    /// <summary>
    /// 定时器设置
    /// </summary>
    public interface ITimerSetter
    {
    }
}
