/*
 * Configures the MvvmCross application by registering service types in the IoC container and
 * setting MainPageViewModel as the start view model.
 */
using MobileThinClient.ViewModels;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.ViewModels;

namespace MobileThinClient
{
    public class ThinClientEntryPoint : MvxApplication
    {
        public override void Initialize()
        {
            // Every creatable type in this assembly whose name ends in "Service" is registered
            // under its interfaces and built once, on first resolve.
            CreatableTypes()
                .EndingWith("Service")
                .AsInterfaces()
                .RegisterAsLazySingleton();

            RegisterAppStart<MainPageViewModel>();
        }
    }
}
