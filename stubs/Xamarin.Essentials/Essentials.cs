// Stand-in for the phone side of Xamarin.Essentials (its NuGet build for plain .NET is a reference
// build that throws): the three members the app calls, handed on to the Xamarin.Forms platform.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual
    }

    public static class DeviceInfo
    {
        /// <summary>The stand-in phone is a physical device; tests may say otherwise.</summary>
        public static DeviceType DeviceType { get; set; } = DeviceType.Physical;
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Device.PlatformServices.OpenUriAction(new Uri(uri));
            return Task.CompletedTask;
        }
    }
}
