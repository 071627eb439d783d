/*
 * Wraps one SerialPort built from SelectedPort and SelectedBaudRate. Open creates and opens it,
 * SendData and SendCommand write only while IsConnected, and Close or Dispose tears it down.
 * Incoming bytes are read in the port's DataReceived handler and passed on through RawDataReceived
 * as a new array for each chunk. IsConnected is the only property that raises PropertyChanged; the
 * two selections are plain properties, read at the next Open.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;

namespace TofSensor.Services
{
    /// <summary>
    /// 串口管理：端口列表、波特率、打开/关闭、发送，以及把收到的原始数据交给上层
    /// </summary>
    public class SerialPortManager : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 每次从串口读到的数据块，在串口线程上触发
        /// </summary>
        public event Action<byte[]> RawDataReceived;

        /// <summary>
        /// Null whenever no port is open; every path that drops it goes through ClosePort, which
        /// also unhooks the handler.
        /// </summary>
        private SerialPort _serialPort;

        public ObservableCollection<string> AvailablePorts { get; } = new ObservableCollection<string>();
        public ObservableCollection<int> BaudRates { get; } = new ObservableCollection<int>
        {
            9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600
        };

        public string SelectedPort { get; set; }
        /// <summary>
        /// 115200 is one of the BaudRates entries, so a bound selector starts on a listed value.
        /// </summary>
        public int SelectedBaudRate { get; set; } = 115200;

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Notifies only on a real change, so Close after a failed Open raises nothing.
                if (_isConnected == value) return;
                _isConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            }
        }

        public SerialPortManager()
        {
            RefreshAvailablePorts();
        }

        /// <summary>
        /// 重新读取端口列表，填回同一个集合
        /// </summary>
        public void RefreshAvailablePorts()
        {
            AvailablePorts.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                AvailablePorts.Add(port);
            }
        }

        /// <summary>
        /// 未选择端口或端口无法打开时保持断开，不抛出异常
        /// </summary>
        public void Open()
        {
            if (IsConnected || string.IsNullOrEmpty(SelectedPort)) return;
            try
            {
                _serialPort = new SerialPort(SelectedPort, SelectedBaudRate);
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();
                IsConnected = true;
            }
            catch (Exception)
            {
                // Disposes the half-built port and its handler subscription; IsConnected stays
                // false.
                ClosePort();
            }
        }

        public void Close()
        {
            ClosePort();
            IsConnected = false;
        }

        public void SendData(byte[] data, int length)
        {
            if (!IsConnected) return;
            _serialPort.Write(data, 0, length);
        }

        public void SendCommand(byte[] frame)
        {
            SendData(frame, frame.Length);
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data;
            try
            {
                // Taken into a local because Close on another thread can null the field during the
                // read.
                var port = _serialPort;
                if (port == null || !port.IsOpen) return;
                data = new byte[port.BytesToRead];
                int count = port.Read(data, 0, data.Length);
                // Read can return fewer bytes than BytesToRead reported; trimming keeps trailing
                // zeros away from handlers.
                if (count < data.Length) Array.Resize(ref data, count);
            }
            catch (Exception)
            {
                // 关闭串口时正在读取，丢弃
                return;
            }
            RawDataReceived?.Invoke(data);
        }

        private void ClosePort()
        {
            if (_serialPort == null) return;
            _serialPort.DataReceived -= SerialPort_DataReceived;
            _serialPort.Dispose();
            _serialPort = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
