/*
 * Drives the Bluetooth device list. It resolves an IBluetoothController from the IoC container,
 * exposes the controller's device collection and scan state for binding, and starts a scan when
 * built and again each time the view appears. Tapping a device opens an action sheet that connects
 * or disconnects it. After a successful connect, a board object is built on a background task and
 * stored by device id. When that board calls back, it is stored by serial number and a ChangePage
 * message for the browser page is sent on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MobileThinClient.Abstraction.Objects.TestBoard;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using MobileThinClient.Models;
using Microsoft.Extensions.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross;
using MvvmCross.Base;

namespace MobileThinClient.ViewModels
{
    public class BluetoothViewModel : BaseViewModel
    {
        private readonly IUserDialogs _userDialogs;
        private readonly IBluetoothController ibluetoothController;

        public bool IsStateOn => ibluetoothController.GetBluetooth().IsOn;

        /// <summary>
        /// Read from the adapter on each access. It is raised after a refresh starts and when the
        /// controller reports a finished scan, so the bound refresh indicator follows the adapter.
        /// </summary>
        public bool IsRefreshing => Adapter.IsScanning;

        public IReadOnlyList<IService> Services { get; private set; }

        public ObservableCollection<DeviceListItemModel> Devices => ibluetoothController.GetDevices();


        /// <summary>
        /// Expression-bodied, so each access builds a new command. It starts a scan with true,
        /// unlike the constructor's call, which passes false.
        /// </summary>
        public MvxCommand RefreshCommand =>
            new MvxCommand(() =>
            {
                ibluetoothController.TryStartScanning(true);

                RaisePropertyChanged(() => IsRefreshing);
            });

        public MvxCommand<DeviceListItemModel> DisconnectCommand =>
            new MvxCommand<DeviceListItemModel>((device) =>
            {
                ibluetoothController.DisconnectDevice(device);
            });

        public BluetoothViewModel(IUserDialogs userDialogs)
        {
            ibluetoothController = Mvx.IoCProvider.Resolve<IBluetoothController>();

            _userDialogs = userDialogs;
            ibluetoothController.FinishedScanning += onFinishedScanning;

            // The FinishedScanning subscription comes first so that the end of this first scan
            // also updates IsRefreshing.
            ibluetoothController.TryStartScanning(false);
        }

        public DeviceListItemModel SelectedDevice
        {
            // The getter always returns null. The setter only opens the action sheet and then
            // raises the change, so the bound selection reads back null.
            get { return null; }
            set
            {
                if (value != null)
                    HandleSelectedDevice(value);

                RaisePropertyChanged("SelectedDevice");
            }
        }

        private void HandleSelectedDevice(DeviceListItemModel device)
        {
            var conf = new ActionSheetConfig();

            if (!device.IsConnected)
            {
                conf.SetDestructive("Connect", async () =>
                {
                    // A failed connect does nothing more. On success, the controller's
                    // cancellation token is cleaned up before the board is created.
                    if (await ibluetoothController.ConnectDeviceAsync(device, true))
                    {
                        log.LogInformation("Device Connected");
                        ibluetoothController.CleanupCancellationToken();
                        await Task.Factory.StartNew(() =>
                        {
                            var newBoard = new XSQW_I_BLE(device, (xsqw_I_BLE) =>
                            {
                                // Runs whenever the board invokes its callback, which may happen
                                // off the UI thread. For that reason the ChangePage message is
                                // posted to the main thread.
                                ibluetoothController.GetBoardsBySerialNumber()[xsqw_I_BLE.SerialNumber] = xsqw_I_BLE;
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    MessagingCenter.Send<BaseViewModel, Type>(
                                    this,
                                    "ChangePage",
                                    typeof(BrowserViewModel));
                                });
                            });
                            ibluetoothController.GetBoardsByGuid()[newBoard.DeviceID] = newBoard;
                        });
                    }
                });
            }
            else
                conf.SetDestructive("Disconnect", () => DisconnectCommand.Execute(device));

            // Cancelling only restarts a scan and leaves the device as it was.
            conf.SetCancel("Cancel", () =>
            {
                ibluetoothController.TryStartScanning(true);
            });

            // The device name may be null, so an empty title is used in that case.
            _userDialogs.ActionSheet(conf.SetTitle(device.Name ?? ""));
        }

        private void onFinishedScanning()
        {
            RaisePropertyChanged(() => IsRefreshing);
        }


        public override void ViewAppeared()
        {
            RefreshCommand.Execute();
            base.ViewAppeared();
        }
    }
}
