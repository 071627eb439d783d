/*
 * Builds a new command queue that replaces any earlier one, so calling it again drops whatever
 * commands were still pending.
 */
using System.Collections.Generic;
using TofSensor.Model;

namespace TofSensor.ViewModels
{
    partial class MainViewModel
    {
        /// <summary>
        /// 串口打开时的初始化指令队列：读序列号、停止、设置模式、开始工作。
        /// SendInitializeCommand 发送队首，HandleCommandResponse 收到应答后发送下一条。
        /// </summary>
        private void InitializeCommands()
        {
            _commandQueue = new Queue<TofSensorCommands>();

            void Enqueue(byte code, int value, string description)
            {
                // Layout: header, command code, 0x02, then the value's low byte and high byte. A
                // value of 0x0140 gives 0x40 then 0x01, and bits above 16 are dropped.
                byte[] frame = new byte[] { FrameHeader, code, 0x02, (byte)(value & 0xff), (byte)((value >> 8) & 0xff), 0x00 };
                // The checksum is computed while the last byte is still 0.
                frame[5] = checkSum(frame);
                _commandQueue.Enqueue(new TofSensorCommands { Frame = frame, Description = description });
            }

            Enqueue(0x2F, 0, "读取序列号");
            Enqueue(0x9D, 0, "停止工作");
            Enqueue(0x92, spadid, "设置模式");
            Enqueue(0x9E, 0, "开始工作");
        }
    }
}
