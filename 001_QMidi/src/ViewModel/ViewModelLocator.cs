/*
 * Registers the application's view models, and three services outside the designer, with
 * MvvmLight's SimpleIoc default container. Each view model is exposed as a property for XAML
 * bindings. The static constructor runs Register once before the locator is first used, so
 * registration does not depend on any instance being created. Each property calls GetInstance,
 * which builds the object on first request and returns the cached instance afterwards. Reset
 * removes every registration with Cleanup and registers again, so later reads get newly built
 * instances.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using Q_Midi.Model;
using Q_Midi.Service;


namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Runs once per application domain, before the first instance is created or a static
        /// member is used, so every registration exists before a binding reads a property.
        /// </summary>
        static ViewModelLocator()
        {
            Register();
        }

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
        }

        /// <summary>
        /// GetInstance without a key returns the default instance. SimpleIoc creates it on first
        /// call, fills its constructor parameters from other registrations, and caches it. Every
        /// property below follows this pattern, and separate locator instances share the same
        /// objects because all of them read SimpleIoc.Default.
        /// </summary>
        public MainViewModel Main
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MainViewModel>();
            }
        }



        public ProjectTreeViewModel ProjectTreeView
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ProjectTreeViewModel>();
            }
        }

        public InstrumentTreeViewModel InstrumentTreeView
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InstrumentTreeViewModel>();
            }
        }



        // WavFileManager
        public WavFileManagerViewModel WavFileManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<WavFileManagerViewModel>();
            }
        }

        // Ev1FileManager
        public Ev1FileManagerViewModel Ev1FileManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<Ev1FileManagerViewModel>();
            }
        }


        // Ev2FileManager
        public Ev2FileManagerViewModel Ev2FileManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<Ev2FileManagerViewModel>();
            }
        }


        // InstrumentEditor
        public InstrumentEditorViewModel InstrumentEditor
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InstrumentEditorViewModel>();
            }
        }

        // InstrumentPreView
        public InstrumentPreviewViewModel InstrumentPreview
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InstrumentPreviewViewModel>();
            }
        }

        // PianoPitchEditor
        public PianoPitchEditorViewModel PianoPitchEditor
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PianoPitchEditorViewModel>();
            }
        }



        public MessageWindowViewModel MessageWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MessageWindowViewModel>();
            }
        }

        public ErrorListWindowViewModel ErrorListWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ErrorListWindowViewModel>();
            }
        }

        public StatusbarViewModel Statusbar
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StatusbarViewModel>();
            }
        }

        public BuildInfoWindowViewModel BuildInfoWindow
        {
            get
            {
                return SimpleIoc.Default.GetInstance<BuildInfoWindowViewModel>();
            }
        }



        public PropertyGridViewModel PropertyGrid
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PropertyGridViewModel>();
            }
        }



        public MidiMarkEditorViewModel MidiMarkEditor
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MidiMarkEditorViewModel>();
            }
        }


        public EnvFileManagerViewModel EnvFileManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<EnvFileManagerViewModel>();
            }
        }

        public InsFileManagerViewModel InsFileManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InsFileManagerViewModel>();
            }
        }


        // EnvelopeManager
        public EnvelopeManagerViewModel EnvelopeManager
        {
            get
            {
                return SimpleIoc.Default.GetInstance<EnvelopeManagerViewModel>();
            }
        }


        /// <summary>
        /// Bindings use the name MidInformationPage, which differs from the type name.
        /// </summary>
        public MidInformationViewModel MidInformationPage
        {
            get
            {
                return SimpleIoc.Default.GetInstance<MidInformationViewModel>();
            }
        }



        /// <summary>
        /// Unregisters and registers all view models and services again.
        /// </summary>
        public static void Reset()
        {
            // Cleanup must come first so that Register starts with none of these types registered
            // and the next property read builds new instances.
            Cleanup();
            Register();
        }

        /// <summary>
        /// Provides a deterministic way to delete the main view model and cleanup all the resources used by the ViewModelLocator.
        /// </summary>
        public static void Cleanup()
        {
            // Unregister drops both the registration and any cached instance of the type. A
            // property read between Cleanup and a later Register finds no registration for its
            // type.
            SimpleIoc.Default.Unregister<MainViewModel>();


            SimpleIoc.Default.Unregister<ProjectTreeViewModel>();


            SimpleIoc.Default.Unregister<InstrumentTreeViewModel>();


            // WavFileManager
            SimpleIoc.Default.Unregister<WavFileManagerViewModel>();


            // Ev1FileManager
            SimpleIoc.Default.Unregister<Ev1FileManagerViewModel>();


            // Ev2FileManager
            SimpleIoc.Default.Unregister<Ev2FileManagerViewModel>();


            // InstrumentEditor
            SimpleIoc.Default.Unregister<InstrumentEditorViewModel>();


            // InstrumentPreView
            SimpleIoc.Default.Unregister<InstrumentPreviewViewModel>();


            // PianoPitchEditor
            SimpleIoc.Default.Unregister<PianoPitchEditorViewModel>();



            SimpleIoc.Default.Unregister<MessageWindowViewModel>();


            SimpleIoc.Default.Unregister<ErrorListWindowViewModel>();


            SimpleIoc.Default.Unregister<StatusbarViewModel>();


            SimpleIoc.Default.Unregister<BuildInfoWindowViewModel>();



            SimpleIoc.Default.Unregister<PropertyGridViewModel>();



            SimpleIoc.Default.Unregister<MidiMarkEditorViewModel>();



            SimpleIoc.Default.Unregister<EnvFileManagerViewModel>();


            SimpleIoc.Default.Unregister<InsFileManagerViewModel>();


            SimpleIoc.Default.Unregister<EnvelopeManagerViewModel>();


            SimpleIoc.Default.Unregister<MidInformationViewModel>();

            // These three services are unregistered here as well, although Register adds them only
            // outside the designer.
            SimpleIoc.Default.Unregister<QMidiProjectService>();

            SimpleIoc.Default.Unregister<DialogService>();

            SimpleIoc.Default.Unregister<CommunicatingService>();
        }



        #region private 
        private static void Register()
        {
            // While running inside the XAML designer the services are skipped, and only the view
            // models are registered.
            if (!GalaSoft.MvvmLight.ViewModelBase.IsInDesignModeStatic)
            {
                // Register QMidiProjectService as a singleton by default.
                SimpleIoc.Default.Register<QMidiProjectService>();

                SimpleIoc.Default.Register<DialogService>();

                SimpleIoc.Default.Register<CommunicatingService>();
            }

            // Register only records the type; no view model is constructed until its property is
            // read, so the order of these calls does not decide the order of construction.
            SimpleIoc.Default.Register<MainViewModel>();


            SimpleIoc.Default.Register<ProjectTreeViewModel>();


            SimpleIoc.Default.Register<InstrumentTreeViewModel>();



            // WavFileManager
            SimpleIoc.Default.Register<WavFileManagerViewModel>();


            // Ev1FileManager
            SimpleIoc.Default.Register<Ev1FileManagerViewModel>();

            
            // Ev2FileManager
            SimpleIoc.Default.Register<Ev2FileManagerViewModel>();



            // InstrumentEditor
            SimpleIoc.Default.Register<InstrumentEditorViewModel>();


            // InstrumentPreView
            SimpleIoc.Default.Register<InstrumentPreviewViewModel>();


            // PianoPitchEditor
            SimpleIoc.Default.Register<PianoPitchEditorViewModel>();
            

            SimpleIoc.Default.Register<MessageWindowViewModel>();


            SimpleIoc.Default.Register<ErrorListWindowViewModel>();


            SimpleIoc.Default.Register<StatusbarViewModel>();


            SimpleIoc.Default.Register<BuildInfoWindowViewModel>();



            SimpleIoc.Default.Register<PropertyGridViewModel>();



            SimpleIoc.Default.Register<MidiMarkEditorViewModel>();



            SimpleIoc.Default.Register<EnvFileManagerViewModel>();


            SimpleIoc.Default.Register<InsFileManagerViewModel>();


            SimpleIoc.Default.Register<EnvelopeManagerViewModel>();


            SimpleIoc.Default.Register<MidInformationViewModel>();
        }

        #endregion

    }
}
