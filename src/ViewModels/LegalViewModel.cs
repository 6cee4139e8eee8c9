/*
 * View model for the legal screen. Its tap command opens the tapped URL string with the system
 * launcher.
 */
using MvvmCross;
using MvvmCross.Commands;
using System;
using Xamarin.Essentials;

namespace MobileThinClient.ViewModels
{
    public class LegalViewModel : BaseViewModel
    {
        public LegalViewModel() { }

        public MvxCommand<string> TapCommand =>
            new MvxCommand<string>(async (url) => await Launcher.OpenAsync(url));
    }
}
