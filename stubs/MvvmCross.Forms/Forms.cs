// Stand-in for MvvmCross.Forms 8 (not served by NuGet): the Forms application, the pages bound to
// view models, the master-detail presenter and a platform-neutral setup.
using System;
using System.Reflection;
using Microsoft.Extensions.Logging;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross.Forms.Core
{
    public class MvxFormsApplication : Application
    {
    }

    /// <summary>
    /// What a platform head's setup does: creates the IoC container, the log and the navigation,
    /// lets the head register its services, runs the MvvmCross app's Initialize, creates the
    /// Forms app and navigates to the app start.
    /// </summary>
    public abstract class MvxFormsSetup<TApplication, TFormsApplication>
        where TApplication : MvxApplication, new()
        where TFormsApplication : MvxFormsApplication, new()
    {
        protected abstract ILoggerFactory CreateLogFactory();

        protected virtual void InitializeFirstChance(MvxIoCContainer iocProvider)
        {
        }

        public void Initialize()
        {
            var iocProvider = Mvx.IoCProvider = new MvxIoCContainer();
            ILoggerFactory logFactory = CreateLogFactory();
            iocProvider.RegisterSingleton(logFactory);
            MvxLogHost.Default = logFactory.CreateLogger("MvvmCross");
            var navigation = new MvxNavigationService();
            iocProvider.RegisterSingleton<IMvxNavigationService>(navigation);
            InitializeFirstChance(iocProvider);

            var application = new TApplication();
            application.Initialize();
            new TFormsApplication(); // becomes Application.Current
            navigation.Navigate(application.AppStart);
        }
    }
}

namespace MvvmCross.Forms.Views
{
    public class MvxBindingContext
    {
        private readonly BindableObject owner;

        public MvxBindingContext(BindableObject owner) => this.owner = owner;

        /// <summary>The Forms binding context of the page.</summary>
        public object DataContext
        {
            get => owner.BindingContext;
            set => owner.BindingContext = value;
        }
    }

    public class MvxContentPage : ContentPage
    {
        public new MvxBindingContext BindingContext => new MvxBindingContext(this);

        public object DataContext => BindingContext.DataContext;
    }

    /// <summary>The view of a TViewModel; the navigation binds it to one and shows it.</summary>
    public class MvxContentPage<TViewModel> : MvxContentPage where TViewModel : MvxViewModel
    {
    }

    public class MvxMasterDetailPage : FlyoutPage
    {
        public new MvxBindingContext BindingContext => new MvxBindingContext(this);

        public object DataContext => BindingContext.DataContext;
    }

    public class MvxMasterDetailPage<TViewModel> : MvxMasterDetailPage where TViewModel : MvxViewModel
    {
    }
}

namespace MvvmCross.Forms.Presenters.Attributes
{
    public enum MasterDetailPosition
    {
        Root,
        Master,
        Detail
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MvxMasterDetailPagePresentationAttribute : Attribute
    {
        public MvxMasterDetailPagePresentationAttribute(MasterDetailPosition position = MasterDetailPosition.Detail) => Position = position;

        public MasterDetailPosition Position { get; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public bool WrapInNavigationPage { get; set; } = true;
        public bool NoHistory { get; set; }
    }
}

namespace MvvmCross.Forms.Presenters
{
    /// <summary>
    /// Places a page as its MvxMasterDetailPagePresentation attribute says: Root becomes the main
    /// page, Master the flyout of the root, Detail its detail (in a NavigationPage unless the
    /// attribute says not). Detail pages replace each other, so none is kept in a history.
    /// </summary>
    public static class MvxFormsPagePresenter
    {
        public static void Show(Page page)
        {
            var attribute = page.GetType().GetCustomAttribute<MvxMasterDetailPagePresentationAttribute>();
            Page shown = attribute.WrapInNavigationPage ? new NavigationPage(page) : page;
            var root = Application.Current.MainPage as FlyoutPage;
            switch (attribute.Position)
            {
                case MasterDetailPosition.Root:
                    // A FlyoutPage is refused without both parts: these stand until its view model
                    // shows the real ones.
                    ((FlyoutPage)page).Flyout = new ContentPage { Title = attribute.Title };
                    ((FlyoutPage)page).Detail = new ContentPage();
                    Application.Current.MainPage = shown;
                    break;
                case MasterDetailPosition.Master:
                    shown.Title = attribute.Title;
                    shown.IconImageSource = attribute.Icon;
                    root.Flyout = shown;
                    break;
                default:
                    root.Detail = shown;
                    break;
            }
        }
    }
}
