/*
 * Drives the flyout menu list. Picking an item marks it selected, calls its own Method with its
 * target type, and closes the flyout, whether the flyout is the main page or the current page of a
 * navigation page. A "ChangePage" message carrying a page type moves the list selection to the
 * matching menu item. The footer label shows the company name followed by the current year.
 */
using MobileThinClient.Models;
using MobileThinClient.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;

namespace MobileThinClient.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentationAttribute(MasterDetailPosition.Master, Title = "Main Page", Icon = "hamburger.png", WrapInNavigationPage = false)]
    public partial class MainPageMasterPage : MvxContentPage<MainPageMasterViewModel>
    {
        public ListView ListView;

        public MainPageMasterPage()
        {
            InitializeComponent();

            ListView = MenuItemsListView;
            MessagingCenter.Subscribe<BaseViewModel, Type>(this, "ChangePage",
                (sender, arg) =>
                {
                    var vm = BindingContext.DataContext as MainPageMasterViewModel;

                    // FirstOrDefault yields null when no menu item targets the type, which clears
                    // the selection.
                    ListView.SelectedItem = vm.MenuItems.Where(x => x.TargetType == arg).FirstOrDefault();
                });

            ListView.ItemSelected += ListView_ItemSelected;

            lblCompanyName.Text = GetCompanyName();
        }

        private string GetCompanyName()
        {
            var thisYear = DateTime.Now.Year;
            return $"{i8n.AppResources.CompanyName} {thisYear}";
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MainPageMenuItem;
            if (item == null)
                return;

            // An item already marked selected skips Method, so tapping it again does not navigate
            // again.
            if (!item.Selected)
            {
                item.Selected = true;
                item.Method(item.TargetType);
            }

            if (Application.Current.MainPage is FlyoutPage fp)
            {
                fp.IsPresented = false;
            }
            else if (Application.Current.MainPage is NavigationPage && (Application.Current.MainPage as NavigationPage).CurrentPage is FlyoutPage fpp)
            {
                fpp.IsPresented = false;
            }

            // Resetting the selection lets the same item raise ItemSelected again; the null event
            // this raises is ignored by the check above.
            ListView.SelectedItem = null;
        }
    }
}
