/*
 * Runs SerialPortManager over a real pseudo-terminal pair from the socat tool, which the
 * constructor starts and Dispose kills. One test drives the whole open, send, receive and close
 * cycle while it records PropertyChanged. The others check that the port list is refilled in place
 * and that Open with no port, or with a missing one, leaves the manager disconnected without
 * throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TofSensor.Services;
using Xunit;

namespace TofSensor.Tests
{
    /// <summary>
    /// Runs SerialPortManager against a pseudo-terminal pair made by socat: the manager opens one
    /// end, the test reads and writes the other.
    /// </summary>
    public class SerialPortManagerTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("tofsensor").FullName;
        private readonly Process _socat;
        private readonly string _portPath;
        private readonly string _peerPath;

        public SerialPortManagerTests()
        {
            _portPath = Path.Combine(_dir, "port");
            _peerPath = Path.Combine(_dir, "peer");
            // raw and echo=0 stop the terminals from altering bytes or echoing them back, and the
            // link options create the two symlink paths the tests open.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_portPath} pty,raw,echo=0,link={_peerPath}");
            var watch = Stopwatch.StartNew();
            // socat creates the links shortly after it starts; the loop waits up to 5 seconds, and
            // if they never appear the tests go on and fail at Open.
            while (!(File.Exists(_portPath) && File.Exists(_peerPath)) && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void OpenSendReceiveClose()
        {
            using var manager = new SerialPortManager { SelectedPort = _portPath };
            var changes = new List<string>();
            manager.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            var received = new BlockingCollection<byte>();
            manager.RawDataReceived += data => { foreach (byte b in data) received.Add(b); };

            manager.Open();
            Assert.True(manager.IsConnected);
            // Exactly one notification, because Open changed IsConnected once.
            Assert.Equal(new[] { "IsConnected" }, changes);

            using var peer = new FileStream(_peerPath, FileMode.Open, FileAccess.ReadWrite);
            byte[] frame = { 0x28, 0x92, 0x02, 0x40, 0x00, 0xFC };
            manager.SendCommand(frame);
            byte[] arrived = new byte[frame.Length];
            // Reading on a task with a timeout turns a lost frame into a failed assertion instead
            // of a hung test.
            var reading = Task.Run(() => peer.ReadExactly(arrived));
            Assert.True(reading.Wait(5000));
            Assert.Equal(frame, arrived);

            byte[] reply = { 0x28, 0x2F, 0x02, 0x0A, 0x1B, 0x2C, 0x3D, 0x00 };
            peer.Write(reply, 0, reply.Length);
            peer.Flush();
            var got = new List<byte>();
            // The reply can arrive over several DataReceived chunks, so bytes are collected one by
            // one until all 8 are in or a 5-second wait runs out.
            while (got.Count < reply.Length && received.TryTake(out byte b, 5000))
            {
                got.Add(b);
            }
            Assert.Equal(reply, got);

            manager.Close();
            Assert.False(manager.IsConnected);
            // Close adds the second notification.
            Assert.Equal(new[] { "IsConnected", "IsConnected" }, changes);
        }

        [Fact]
        public void PortListRefreshesInPlace()
        {
            using var manager = new SerialPortManager();
            var ports = manager.AvailablePorts;
            ports.Add("stale");

            manager.RefreshAvailablePorts();

            // PortsCollection wraps this same collection, so the list must be refilled in place
            Assert.Same(ports, manager.AvailablePorts);
            // This also proves that the stale entry was removed.
            Assert.Equal(System.IO.Ports.SerialPort.GetPortNames(), ports);
            Assert.Contains(manager.SelectedBaudRate, manager.BaudRates);
        }

        [Fact]
        public void OpenWithoutUsablePortStaysClosed()
        {
            using var manager = new SerialPortManager();
            // SelectedPort is null here, so Open returns before it touches any port.
            manager.Open();
            Assert.False(manager.IsConnected);

            manager.SelectedPort = Path.Combine(_dir, "missing");
            // Opening a path that does not exist throws inside Open, which catches it and leaves
            // the manager closed.
            manager.Open();
            Assert.False(manager.IsConnected);

            // 未连接时发送不做任何事
            manager.SendCommand(new byte[] { 0x28, 0x9D, 0x02, 0x00, 0x00, 0xC7 });
        }
    }
}
