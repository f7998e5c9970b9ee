/*
 * Builds the application's view models through the MVVM Light SimpleIoc default container and
 * exposes each one as a bindable property. The static constructor registers the data service and
 * every view model type once, before any locator is used. Each property getter then asks the
 * container for its type, which creates the object on first request and returns the same cached
 * object after that. Reset drops all registrations and registers them again, so views that read a
 * property afterwards get freshly built view models.
 */
using GalaSoft.MvvmLight.Ioc;

using QMelody.Ui.Service;

namespace QMelody.Ui.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class QMelodyLocator
    {
        /// <summary>
        /// Runs once per application domain, when the first locator is created or a static member
        /// is first touched. Registration therefore happens before any binding can read a property.
        /// </summary>
        static QMelodyLocator()
        {
            Register();
        }

        /// <summary>
        /// Gets the MainViewModel property.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get
            {
                // Returns the container's single default instance, created lazily on first access.
                // Repeated reads, and other locator objects, see the same MainViewModel, and the
                // other getters below behave the same way.
                return SimpleIoc.Default.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Gets the ProjectTreeViewModel property.
        /// </summary>
        public ProjectTreeViewModel ProjectTreeViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ProjectTreeViewModel>();
            }
        }

        /// <summary>
        /// Gets the MidiPropertyViewModel property.
        /// </summary>
        public MidiPropertyViewModel MidiPropertyViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MidiPropertyViewModel>();
            }
        }

        /// <summary>
        /// Gets the MarkEditorViewModel property.
        /// </summary>
        public MarkEditorViewModel MarkEditorViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MarkEditorViewModel>();
            }
        }
        /// <summary>
        /// Gets the InstrumentViewModel property.
        /// </summary>
        public InstrumentViewModel InstrumentViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InstrumentViewModel>();
            }
        }

        /// <summary>
        /// Gets the ConvertMessageViewModel property.
        /// </summary>
        public ConvertMessageViewModel ConvertMessageViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ConvertMessageViewModel>();
            }
        }

        /// <summary>
        /// Gets the BuildInformationViewModel property.
        /// </summary>
        public BuildInformationViewModel BuildInformationViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<BuildInformationViewModel>();
            }
        }
        /// <summary>
        /// Gets the InstrumentReferenceViewModel property.
        /// </summary>
        public InstrumentReferenceViewModel InstrumentReferenceViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InstrumentReferenceViewModel>();
            }
        }

        /// <summary>
        /// Gets the ErrorListViewModel property.
        /// </summary>
        public ErrorListViewModel ErrorListViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ErrorListViewModel>();
            }
        }

        /// <summary>
        /// Gets the PatchEditorViewModel property.
        /// </summary>
        public PatchEditorViewModel PatchEditorViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PatchEditorViewModel>();
            }
        }

        /// <summary>
        /// Gets the PianoViewModel property.
        /// </summary>
        public PianoViewModel PianoViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PianoViewModel>();
            }
        }


        /// <summary>
        /// Register and Cleanup must name the same set of types. A type added here but left out of
        /// Cleanup would keep its old instance across Reset.
        /// </summary>
        private static void Register()
        {
            // The service is registered with the view models because the container builds objects
            // through their constructors. A view model that asks for a UiDataService parameter can
            // be resolved because the service is registered in the same step.
            SimpleIoc.Default.Register<UiDataService>();

            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<ProjectTreeViewModel>();
            SimpleIoc.Default.Register<MidiPropertyViewModel>();
            SimpleIoc.Default.Register<InstrumentViewModel>();
            SimpleIoc.Default.Register<MarkEditorViewModel>();
            SimpleIoc.Default.Register<ConvertMessageViewModel>();
            SimpleIoc.Default.Register<BuildInformationViewModel>();
            SimpleIoc.Default.Register<InstrumentReferenceViewModel>();
            SimpleIoc.Default.Register<ErrorListViewModel>();
            SimpleIoc.Default.Register<PatchEditorViewModel>();
            SimpleIoc.Default.Register<PianoViewModel>();
        }

        /// <summary>
        /// Cleanup has to run first, so that each type is removed together with its cached instance
        /// before it is registered again. The next property read then builds a new object rather
        /// than returning the old one.
        /// </summary>
        public static void Reset()
        {
            Cleanup();

            Register();
        }

        /// <summary>
        /// Unregistering also discards the instances the container has already built. Until
        /// Register runs again, the locator's getters have nothing to resolve.
        /// </summary>
        public static void Cleanup()
        {
            SimpleIoc.Default.Unregister<UiDataService>();
            SimpleIoc.Default.Unregister<MainViewModel>();
            SimpleIoc.Default.Unregister<ProjectTreeViewModel>();
            SimpleIoc.Default.Unregister<MidiPropertyViewModel>();
            SimpleIoc.Default.Unregister<InstrumentViewModel>();
            SimpleIoc.Default.Unregister<MarkEditorViewModel>();
            SimpleIoc.Default.Unregister<ConvertMessageViewModel>();
            SimpleIoc.Default.Unregister<BuildInformationViewModel>();
            SimpleIoc.Default.Unregister<InstrumentReferenceViewModel>();
            SimpleIoc.Default.Unregister<ErrorListViewModel>();
            SimpleIoc.Default.Unregister<PatchEditorViewModel>();
            SimpleIoc.Default.Unregister<PianoViewModel>();
        }
    }
}
