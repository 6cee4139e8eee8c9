// Stand-in for Plugin.BLE's contracts (Plugin.BLE is not served by NuGet): the states, interfaces,
// event arguments and extension that the app calls, nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off
    }

    /// <summary>
    /// Plugin.BLE's own DeviceState also has a Limited value, which this stub leaves out, so only
    /// these three states can come from a device here.
    /// </summary>
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        Task<bool> WriteAsync(byte[] data);
        Task<byte[]> ReadAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class BluetoothStateExtension
    {
        /// <summary>The state in lower-case words, e.g. TurningOn gives "turning on".</summary>
        public static string ToText(this BluetoothState state)
            => string.Concat(state.ToString().Select(c => char.IsUpper(c) ? " " + char.ToLower(c) : c.ToString())).Trim();
    }
}
