// Stand-in for MvvmCross 8 (not served by NuGet): its IoC container, view models, commands and
// navigation, as far as the app calls them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MvvmCross.Base;
using MvvmCross.Forms.Presenters;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.ViewModels;
using Xamarin.Forms;

namespace MvvmCross
{
    public static class Mvx
    {
        public static MvxIoCContainer IoCProvider { get; set; }
    }
}

namespace MvvmCross.IoC
{
    public class MvxIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> resolvers = new Dictionary<Type, Func<object>>();

        public void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class
            => resolvers[typeof(TInterface)] = () => instance;

        /// <summary>Registers a singleton that is constructed on its first resolve.</summary>
        public void RegisterSingleton(Type type, Func<object> constructor)
        {
            var instance = new Lazy<object>(constructor);
            resolvers[type] = () => instance.Value;
        }

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TType : class, TInterface
            => RegisterSingleton(typeof(TInterface), () => IoCConstruct(typeof(TType)));

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
            => resolvers.TryGetValue(type, out Func<object> resolve) ? resolve() : throw new InvalidOperationException(type + " is not registered");

        /// <summary>Creates the type through its longest constructor, each parameter resolved.</summary>
        public object IoCConstruct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    public static class MvxTypeExtensions
    {
        public static IEnumerable<Type> EndingWith(this IEnumerable<Type> types, string suffix)
            => types.Where(t => t.Name.EndsWith(suffix));

        public static IEnumerable<(Type Implementation, Type[] Interfaces)> AsInterfaces(this IEnumerable<Type> types)
            => types.Select(t => (t, t.GetInterfaces()));

        /// <summary>Each type is constructed once, on the first resolve of any of its interfaces.</summary>
        public static void RegisterAsLazySingleton(this IEnumerable<(Type Implementation, Type[] Interfaces)> pairs)
        {
            foreach (var pair in pairs)
            {
                var instance = new Lazy<object>(() => Mvx.IoCProvider.IoCConstruct(pair.Implementation));
                foreach (Type type in pair.Interfaces)
                {
                    Mvx.IoCProvider.RegisterSingleton(type, () => instance.Value);
                }
            }
        }
    }
}

namespace MvvmCross.Base
{
    public static class MvxPropertyNameExtensionMethods
    {
        public static string GetPropertyNameFromExpression<T>(this Expression<Func<T>> expression)
            => ((MemberExpression)expression.Body).Member.Name;
    }
}

namespace MvvmCross.Logging
{
    public static class MvxLogHost
    {
        /// <summary>MvvmCross' own log, made by the setup from the app's ILoggerFactory.</summary>
        public static ILogger Default { get; set; }
    }
}

namespace MvvmCross.Commands
{
    public class MvxCommand : Command
    {
        public MvxCommand(Action execute) : base(execute)
        {
        }

        public void Execute() => Execute(null);
    }

    public class MvxCommand<T> : Command
    {
        public MvxCommand(Action<T> execute) : base(parameter => execute((T)parameter))
        {
        }
    }
}

namespace MvvmCross.ViewModels
{
    public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void RaisePropertyChanged<T>(Expression<Func<T>> property)
            => RaisePropertyChanged(property.GetPropertyNameFromExpression());
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged
    {
        internal bool Closed { get; set; }

        public virtual void ViewAppeared()
        {
        }
    }

    public abstract class MvxViewModel<TParameter> : MvxViewModel
    {
        public abstract void Prepare(TParameter parameter);
    }

    public class MvxBundle
    {
        public MvxBundle(IDictionary<string, string> data = null) => Data = data ?? new Dictionary<string, string>();

        public IDictionary<string, string> Data { get; }
    }

    public abstract class MvxApplication
    {
        public Type AppStart { get; private set; }

        public virtual void Initialize()
        {
        }

        protected IEnumerable<Type> CreatableTypes()
            => GetType().Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetConstructors().Any());

        protected void RegisterAppStart<TViewModel>() where TViewModel : MvxViewModel => AppStart = typeof(TViewModel);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        /// <summary>Says whether the view model's page was shown.</summary>
        Task<bool> Navigate(Type viewModelType, MvxBundle bundle = null);

        Task<bool> Close(MvxViewModel viewModel);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        /// <summary>
        /// Creates the view model, prepares it with the bundle and shows the page that is declared
        /// for its type, unless the view model closed itself while preparing.
        /// </summary>
        public Task<bool> Navigate(Type viewModelType, MvxBundle bundle = null)
        {
            MvxLogHost.Default?.LogDebug("Navigate to {0}", viewModelType.Name);
            var viewModel = (MvxViewModel)Mvx.IoCProvider.IoCConstruct(viewModelType);
            (viewModel as MvxViewModel<MvxBundle>)?.Prepare(bundle);
            if (viewModel.Closed)
            {
                return Task.FromResult(false);
            }
            // Unlike MvvmCross, no naming convention is tried. The page is only the first type in
            // the view model's assembly whose base type has the view model as its first generic
            // argument, and no match throws.
            Type viewType = viewModelType.Assembly.GetTypes().First(t => typeof(Page).IsAssignableFrom(t)
                && t.BaseType.IsGenericType && t.BaseType.GetGenericArguments()[0] == viewModelType);
            var page = (Page)Activator.CreateInstance(viewType);
            page.BindingContext = viewModel;
            page.Appearing += (sender, e) => viewModel.ViewAppeared();
            MvxFormsPagePresenter.Show(page);
            return Task.FromResult(true);
        }

        public Task<bool> Close(MvxViewModel viewModel)
        {
            // Unlike MvvmCross, where Close also removes the view model's page, this stub only
            // marks the view model closed. Navigate checks the mark right after Prepare, so
            // closing while preparing makes Navigate return false.
            viewModel.Closed = true;
            return Task.FromResult(true);
        }
    }
}
