/*
 * Defines the app's root master-detail page, bound to MainPageViewModel, which MvvmCross shows at
 * the root without wrapping it in a navigation page.
 */
using MobileThinClient.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using Xamarin.Forms.Xaml;
namespace MobileThinClient.Pages
{
    [MvxMasterDetailPagePresentationAttribute(MasterDetailPosition.Root, Title = "Ixveren Mobile Thin Client", WrapInNavigationPage = false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : MvxMasterDetailPage<MainPageViewModel>
    {
        /// <summary>
        /// Builds the page's controls from its compiled XAML before it is displayed.
        /// </summary>
        public MainPage() => InitializeComponent();
    }
}
