// The platform head's setup: the app's own wiring, as an Android or iOS head's Setup does it.
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross.Forms.Core;
using MvvmCross.IoC;

namespace MobileThinClient.Host
{
    public class Setup : MvxFormsSetup<ThinClientEntryPoint, ThinClientApp>
    {
        private readonly ILoggerFactory logFactory;

        public Setup(ILoggerFactory logFactory) => this.logFactory = logFactory;

        protected override ILoggerFactory CreateLogFactory() => logFactory;

        protected override void InitializeFirstChance(MvxIoCContainer iocProvider)
        {
            iocProvider.LazyConstructAndRegisterSingleton<IBluetoothController, BluetoothController>();
            iocProvider.RegisterSingleton(UserDialogs.Instance);
        }
    }
}
