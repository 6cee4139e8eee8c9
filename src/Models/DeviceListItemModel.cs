using System;
using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient.Models
{
    /// <summary>
    /// A row of the device list. Whoever changes the device's state raises IsConnected, so the row
    /// and its switch follow.
    /// </summary>
    public class DeviceListItemModel : MvxNotifyPropertyChanged
    {
        public DeviceListItemModel(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }

        public Guid Id => Device.Id;

        public string Name => Device.Name;

        public bool IsConnected => Device.State == DeviceState.Connected;
    }
}
