// Stand-in for the phone's Bluetooth LE radio behind Plugin.BLE's CrossBluetoothLE (no radio and no
// boards on this machine): a radio whose scans find the simulated XSQW boards in range.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new SimulatedRadio();
    }

    public class SimulatedRadio : IBluetoothLE, IAdapter
    {
        /// <summary>The boards in range.</summary>
        public List<SimulatedBoard> Boards { get; } = new List<SimulatedBoard>();

        /// <summary>How long a scan runs, in ms.</summary>
        public int ScanTimeout { get; set; } = 200;

        public BluetoothState State { get; set; } = BluetoothState.On;
        public bool IsOn => State == BluetoothState.On;
        public IAdapter Adapter => this;

        public bool IsScanning { get; private set; }
        public IReadOnlyList<IDevice> ConnectedDevices => Boards.Where(b => b.State == DeviceState.Connected).ToList();
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
        {
            IsScanning = true;
            try
            {
                foreach (SimulatedBoard board in Boards.ToList())
                {
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = board });
                }
                // The radio ends its scan by itself, whatever the app's main thread is doing.
                await Task.Delay(ScanTimeout, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            ((SimulatedBoard)device).State = DeviceState.Connected;
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((SimulatedBoard)device).State = DeviceState.Disconnected;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// An XSQW board: one service with a write and a read characteristic. Its firmware takes a
    /// request C0 len 00 n payload(n) ck ck 00 (len = n + 4, ck = CRC-16/CCITT-FALSE of the payload,
    /// high byte first) and answers on the read characteristic with C0 len SEQ (1+textlen) STATUS
    /// text 00 00 00: payload 02 FIELD reads field 01 type, 02 serial or 03 version (STATUS 00);
    /// any other request, or a field the board lacks, gets STATUS 01 and no text. A malformed
    /// frame gets no reply.
    /// </summary>
    public class SimulatedBoard : IDevice, IService
    {
        private static readonly Guid ServiceId = Guid.Parse("00000000-0001-565f-b60d-98b625ba4cb1");
        private static readonly Guid WriteId = Guid.Parse("00000001-0001-565f-b60d-98b625ba4cb1");
        private static readonly Guid ReadId = Guid.Parse("00000002-0001-565f-b60d-98b625ba4cb1");

        private readonly string[] fields;
        private readonly SimulatedCharacteristic write, read = new SimulatedCharacteristic(null);
        private byte sequence;

        public SimulatedBoard(string name, string serial, string type, string version)
        {
            Name = name;
            fields = new[] { null, type, serial, version };
            write = new SimulatedCharacteristic(Receive);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public DeviceState State { get; set; }

        public Task<IService> GetServiceAsync(Guid id) => Task.FromResult<IService>(id == ServiceId ? this : null);

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
            => Task.FromResult<ICharacteristic>(id == WriteId ? write : id == ReadId ? read : null);

        private void Receive(byte[] request)
        {
            int n = request.Length > 3 ? request[3] : -1;
            if (request.Length != n + 7 || request[0] != 0xC0 || request[1] != n + 4 || request[2] != 0
                || request[n + 6] != 0 || Crc(request, 4, n) != (request[n + 4] << 8 | request[n + 5]))
            {
                return;
            }
            string text = n >= 2 && request[4] == 2 && request[5] >= 1 && request[5] <= 3 ? fields[request[5]] : null;
            byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
            var reply = new List<byte> { 0xC0, (byte)(bytes.Length + 5), ++sequence, (byte)(bytes.Length + 1), (byte)(text == null ? 1 : 0) };
            reply.AddRange(bytes);
            reply.AddRange(new byte[3]);
            read.Value = reply.ToArray();
        }

        private static int Crc(byte[] data, int start, int count)
        {
            int crc = 0xFFFF;
            for (int i = start; i < start + count; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
                }
            }
            return crc;
        }

        private class SimulatedCharacteristic : ICharacteristic
        {
            private readonly Action<byte[]> onWrite;

            public SimulatedCharacteristic(Action<byte[]> onWrite) => this.onWrite = onWrite;

            public byte[] Value { get; set; } = new byte[0];

            public Task<bool> WriteAsync(byte[] data)
            {
                Value = data;
                onWrite(data);
                return Task.FromResult(true);
            }

            public Task<byte[]> ReadAsync() => Task.FromResult(Value);
        }
    }
}
