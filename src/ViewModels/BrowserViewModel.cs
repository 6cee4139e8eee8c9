/*
 * View model for the browser screen. In Prepare it reads the BLE device it was navigated with from
 * the bundle and keeps it in _device.
 */
using MvvmCross.Commands;
using MvvmCross;
using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient.ViewModels
{
    public class BrowserViewModel : BaseViewModel
    {
        private IDevice _device;
        #region Constructor

        public BrowserViewModel()
        {
            
        }
        
        #endregion
        
        #region Lifecycle
        
        public override void ViewAppeared()
        {
            base.ViewAppeared();
        }

        public override void Prepare(MvxBundle parameters)
        {
            base.Prepare(parameters);

            _device = GetDeviceFromBundle(parameters);

            // If no device can be read from the bundle, the view model closes itself through the
            // navigation service.
            if (_device == null)
                _navigationService.Close(this);
        }
        
        #endregion
    }
}
