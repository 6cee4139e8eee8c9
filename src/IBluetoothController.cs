/*
 * A contract for the Bluetooth layer: scanning with refresh and completion signals, the device
 * list, connect and disconnect, and two maps of XSQW_I_BLE boards keyed by serial number and by
 * GUID. BLETestBoardHelper uses the serial-number map for both listing and selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MobileThinClient.Abstraction.Objects.TestBoard;
using MobileThinClient.Models;
using Microsoft.Extensions.Logging;
using MvvmCross;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient
{
	public interface IBluetoothController
	{
		Task TryStartScanning(bool refresh = false);
		string GetStateText { get; }
		ObservableCollection<DeviceListItemModel> GetDevices();
		IBluetoothLE GetBluetooth();
		void DisconnectDevice(DeviceListItemModel device);
		Task<bool> ConnectDeviceAsync(DeviceListItemModel device, bool showPrompt = false);
		event Action FinishedScanning;
		bool IsRefreshing { get; }
		bool IsStateOn { get; }
		TaskCompletionSource<int> ScanComplete { get; }
		Dictionary<string, XSQW_I_BLE> GetBoardsBySerialNumber();
		Dictionary<Guid, XSQW_I_BLE> GetBoardsByGuid();
		void CleanupCancellationToken();
	}
}
