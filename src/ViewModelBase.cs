/*
 * Base for the view models: it supplies a ViewModelActivator and fetches the detector interface
 * and the settings from Splat's service locator when it is constructed.
 */
using ReactiveUI;
using Splat;

namespace DetectorControl
{
    public class ViewModelBase : ReactiveObject, IActivatableViewModel
    {
        protected IDetectorInterface DetectorInterface;
        protected IDetectorSettings  DetectorSettings;

        public ViewModelActivator Activator { get; }

        public ViewModelBase()
        {
            Activator        = new ViewModelActivator();
            // Both services must be registered before any view model is built, because GetService
            // returns null for a type that is not registered.
            DetectorInterface = Locator.Current.GetService<IDetectorInterface>();
            DetectorSettings  = Locator.Current.GetService<IDetectorSettings>();
        }
    }
}
