/*
 * Wraps the shared Bluetooth LE radio for the view models. A scan fills one observable device
 * list, listing each device id once, and connect and disconnect change a device's state and notify
 * its row. Two dictionaries hold the boards of connected devices, one keyed by serial number and
 * one by device id. The list and dictionaries are handed out by reference, so other code fills and
 * reads these same objects. A scan's end is signalled both by FinishedScanning and by
 * ScanComplete, whose result is the row count at that moment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MobileThinClient.Abstraction.Objects.TestBoard;
using MobileThinClient.Models;
using Microsoft.Extensions.Logging;
using MvvmCross;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;

namespace MobileThinClient
{
	/// <summary>
	/// The phone's Bluetooth LE radio, the one list of devices it has found and the boards built on
	/// connected devices.
	/// </summary>
	public class BluetoothController : IBluetoothController
	{
		private readonly IBluetoothLE bluetooth = CrossBluetoothLE.Current;
		private readonly ObservableCollection<DeviceListItemModel> devices = new ObservableCollection<DeviceListItemModel>();
		private readonly Dictionary<string, XSQW_I_BLE> boardsBySerialNumber = new Dictionary<string, XSQW_I_BLE>();
		private readonly Dictionary<Guid, XSQW_I_BLE> boardsByGuid = new Dictionary<Guid, XSQW_I_BLE>();
		private readonly ILogger log;
		/// <summary>
		/// Replaced by each connect and released only by CleanupCancellationToken.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public BluetoothController()
		{
			log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);
		}

		public event Action FinishedScanning;

		/// <summary>
		/// Replaced each time a scan starts, so code that awaits it must read it after the scan
		/// began.
		/// </summary>
		public TaskCompletionSource<int> ScanComplete { get; private set; } = new TaskCompletionSource<int>();

		public string GetStateText => bluetooth.State.ToText();

		public bool IsRefreshing => bluetooth.Adapter.IsScanning;

		public bool IsStateOn => bluetooth.IsOn;

		public IBluetoothLE GetBluetooth() => bluetooth;

		public ObservableCollection<DeviceListItemModel> GetDevices() => devices;

		public Dictionary<string, XSQW_I_BLE> GetBoardsBySerialNumber() => boardsBySerialNumber;

		public Dictionary<Guid, XSQW_I_BLE> GetBoardsByGuid() => boardsByGuid;

		/// <summary>
		/// Does nothing while the radio is off or a scan runs. A refresh first drops the rows that
		/// are not connected; each device found is listed once.
		/// </summary>
		public async Task TryStartScanning(bool refresh = false)
		{
			// Returning early leaves ScanComplete as it was, which may still be pending.
			if (!bluetooth.IsOn || bluetooth.Adapter.IsScanning)
			{
				return;
			}
			if (refresh)
			{
				// The rows are copied first, because removing rows while enumerating the
				// collection would throw.
				foreach (DeviceListItemModel device in devices.Where(d => !d.IsConnected).ToList())
				{
					devices.Remove(device);
				}
			}

			ScanComplete = new TaskCompletionSource<int>();
			// The handler is attached only for this scan and removed in finally, even if the scan
			// throws, so later scans never add it twice.
			bluetooth.Adapter.DeviceDiscovered += OnDeviceDiscovered;
			try
			{
				await bluetooth.Adapter.StartScanningForDevicesAsync();
			}
			finally
			{
				bluetooth.Adapter.DeviceDiscovered -= OnDeviceDiscovered;
			}
			// Both signals fire only when the scan ends without throwing.
			FinishedScanning?.Invoke();
			ScanComplete.TrySetResult(devices.Count);
		}

		private void OnDeviceDiscovered(object sender, DeviceEventArgs args)
		{
			if (!devices.Any(d => d.Id == args.Device.Id))
			{
				devices.Add(new DeviceListItemModel(args.Device));
			}
		}

		public async Task<bool> ConnectDeviceAsync(DeviceListItemModel device, bool showPrompt = false)
		{
			if (showPrompt && !await Mvx.IoCProvider.Resolve<IUserDialogs>().ConfirmAsync($"Connect to device '{device.Name}'?"))
			{
				return false;
			}
			try
			{
				cancellationTokenSource = new CancellationTokenSource();
				await bluetooth.Adapter.ConnectToDeviceAsync(device.Device, cancellationTokenSource.Token);
				return true;
			}
			catch (Exception ex)
			{
				log.LogError("Could not connect to {0}: {1}", device.Name, ex.Message);
				return false;
			}
			finally
			{
				// Runs in finally, so the row learns the device's state after success, failure or
				// cancellation alike.
				device.RaisePropertyChanged(nameof(device.IsConnected));
			}
		}

		public void CleanupCancellationToken()
		{
			cancellationTokenSource?.Dispose();
			cancellationTokenSource = null;
		}

		/// <summary>
		/// Disconnects the device and forgets its board.
		/// </summary>
		public async void DisconnectDevice(DeviceListItemModel device)
		{
			await bluetooth.Adapter.DisconnectDeviceAsync(device.Device);
			device.RaisePropertyChanged(nameof(device.IsConnected));
			boardsByGuid.Remove(device.Id);
			// The keys are copied first, because they are removed while the pairs are being read.
			foreach (string serialNumber in boardsBySerialNumber.Where(b => b.Value.DeviceID == device.Id).Select(b => b.Key).ToList())
			{
				boardsBySerialNumber.Remove(serialNumber);
			}
		}
	}
}
