namespace MobileThinClient.ViewModels
{
    public class MainPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Shows the menu and the first page, the Bluetooth devices.
        /// </summary>
        public override async void ViewAppeared()
        {
            base.ViewAppeared();
            await _navigationService.Navigate(typeof(MainPageMasterViewModel));
            await _navigationService.Navigate(typeof(BluetoothViewModel));
        }
    }
}
