/*
 * Shows the LegalViewModel as a compiled-XAML page in the detail area of a master-detail layout,
 * with NoHistory set.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using MobileThinClient.ViewModels;

namespace MobileThinClient.Pages
{
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, NoHistory = true)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LegalPage : MvxContentPage<LegalViewModel>
    {  
        public LegalPage()
		{
			// Builds the controls declared in the XAML, so it must run before any of them are
			// used.
			InitializeComponent ();
        }
    }
}
