// Stand-in for the ReactiveUI.WPF package (not served here): only what the program calls.
// The views' base classes, and the registrations that make WhenActivated and
// RxApp.MainThreadScheduler work in WPF: a view is active between Loaded and Unloaded, and the
// main-thread scheduler runs on the application's dispatcher.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Splat;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel> where TViewModel : class
    {
        public TViewModel ViewModel { get; set; }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }
    }

    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : class
    {
        public TViewModel ViewModel { get; set; }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }
    }
}

namespace ReactiveUI.Wpf
{
    /// <summary>Found and run by ReactiveUI when it initializes.</summary>
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            if (ModeDetector.InUnitTestRunner())
                return;
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(
                () => new SynchronizationContextScheduler(new DispatcherSynchronizationContext(Application.Current.Dispatcher)));
        }
    }

    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            var element = (FrameworkElement)view;
            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                handler => element.Loaded += handler,
                handler => element.Loaded -= handler);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                handler => element.Unloaded += handler,
                handler => element.Unloaded -= handler);
            return loaded.Select(_ => true)
                .Merge(unloaded.Select(_ => false))
                .StartWith(element.IsLoaded)
                .DistinctUntilChanged();
        }
    }
}
