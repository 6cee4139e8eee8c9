using System.Linq;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions.Contracts;

namespace MobileThinClient.ViewModels
{
    public abstract class BaseViewModel : MvxViewModel<MvxBundle>
    {
        /// <summary>
        /// The bundle key under which the menu hands on the id of the connected device.
        /// </summary>
        public const string DeviceIdKey = "DeviceId";

        protected readonly ILogger log;
        protected readonly IMvxNavigationService _navigationService;

        protected BaseViewModel()
        {
            log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);
            _navigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
        }

        protected IAdapter Adapter => Mvx.IoCProvider.Resolve<IBluetoothController>().GetBluetooth().Adapter;

        public override void Prepare(MvxBundle parameter)
        {
        }

        /// <summary>
        /// The connected device whose id the bundle holds, else null.
        /// </summary>
        protected IDevice GetDeviceFromBundle(MvxBundle bundle)
        {
            string id = null;
            if (bundle == null || !bundle.Data.TryGetValue(DeviceIdKey, out id))
            {
                return null;
            }
            return Adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == id);
        }
    }
}
