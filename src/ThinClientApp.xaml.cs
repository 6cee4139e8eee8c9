/*
 * Application class that turns on an experimental theme flag, loads its compiled XAML and logs
 * each start, resume and sleep through a logger from the MvvmCross container.
 */
using Microsoft.Extensions.Logging;
using Mvx = MvvmCross.Mvx;
using MvvmCross.Forms.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileThinClient
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ThinClientApp : MvxFormsApplication
    {
        public readonly ILogger log;

        public ThinClientApp()
        {
            Device.SetFlags(new[] {
                "AppTheme_Experimental",
            });
            InitializeComponent();

            // Needs an ILoggerFactory registered in the container before construction; the
            // category is the runtime type name, so a subclass logs under its own name.
            log = Mvx.IoCProvider.Resolve<ILoggerFactory>().CreateLogger(GetType().Name);
        }

        protected override void OnStart()
        {
            base.OnStart();
            log.LogInformation("App Start");
        }

        protected override void OnResume()
        {
            base.OnResume();
            log.LogInformation("App Resume");
        }

        protected override void OnSleep()
        {
            base.OnSleep();
            log.LogInformation("App Sleep");
        }
    }
}
