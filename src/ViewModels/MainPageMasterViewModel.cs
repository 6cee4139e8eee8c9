using System;
using System.Collections.Generic;
using System.Linq;
using MobileThinClient.i8n;
using MobileThinClient.Models;
using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient.ViewModels
{
    public class MainPageMasterViewModel : BaseViewModel
    {
        public List<MainPageMenuItem> MenuItems { get; }

        public MainPageMasterViewModel()
        {
            // The first page, the Bluetooth devices, is shown at start.
            MenuItems = new List<MainPageMenuItem>
            {
                new MainPageMenuItem { Title = AppResources.DeviceViewPageTitle, TargetType = typeof(BluetoothViewModel), Method = Open, Selected = true },
                new MainPageMenuItem { Title = AppResources.WebViewPageTitle, TargetType = typeof(BrowserViewModel), Method = Open },
                new MainPageMenuItem { Title = AppResources.LegalViewPageTitle, TargetType = typeof(LegalViewModel), Method = Open },
            };
        }

        /// <summary>
        /// Opens the view model with the connected device's id; only the entry of the page shown
        /// stays selected, and a page that closed itself leaves the marks as they were.
        /// </summary>
        private async void Open(Type viewModelType)
        {
            var bundle = new MvxBundle();
            IDevice device = Adapter.ConnectedDevices.FirstOrDefault();
            if (device != null)
            {
                bundle.Data[DeviceIdKey] = device.Id.ToString();
            }

            bool shown = await _navigationService.Navigate(viewModelType, bundle);
            foreach (MainPageMenuItem item in MenuItems)
            {
                item.Selected = item.TargetType == viewModelType ? shown : item.Selected && !shown;
            }
        }
    }
}
