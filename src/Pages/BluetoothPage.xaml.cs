/*
 * Code-behind for a Bluetooth device list whose rows each carry a switch; flipping a switch on
 * selects that row's device through the view model, and flipping it off runs the view model's
 * disconnect command.
 */
using System.Linq;
using MobileThinClient.Models;
using MobileThinClient.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileThinClient.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothPage : MvxContentPage<BluetoothViewModel>
    {
        public BluetoothPage()
        {
            InitializeComponent();
        }

        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            var deviceSwitch = sender as Switch;
            // Climbs exactly four parents from the switch to find its row cell, so this depends on
            // the row template's nesting depth.
            var cell = deviceSwitch.Parent.Parent.Parent.Parent as ViewCell;

            BluetoothViewModel context = (BluetoothViewModel)DataContext;
            DeviceListItemModel item = cell.BindingContext as DeviceListItemModel;

            //Toggle device connection
            if (item != null)
            {
                // Comparing with IsConnected ignores toggles that already match the device's
                // state.
                if (deviceSwitch.IsToggled == true && item.IsConnected == false)
                {
                    // Selection happens only while no listed device is connected, so a second
                    // device is never selected here.
                    if (context.Devices.Where(x => x.IsConnected == true).Any() == false)
                    {
                        context.SelectedDevice = item;
                    }
                }
                else if (deviceSwitch.IsToggled == false && item.IsConnected == true)
                {
                    context.DisconnectCommand.Execute(item);
                }
            }
        }
    }
}
