/*
 * Pairs a command frame to send with the text that labels it.
 */
namespace TofSensor.Model
{
    /// <summary>
    /// 初始化队列中的一条指令：6字节指令帧及其日志描述
    /// </summary>
    public class TofSensorCommands
    {
        public byte[] Frame { get; set; }
        public string Description { get; set; }
    }
}
