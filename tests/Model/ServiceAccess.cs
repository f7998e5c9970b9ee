using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Q_Midi.Model;

namespace Q_Midi.Tests.Model
{
    /// <summary>
    /// Reaches QMidiProjectService below its background workers. Every worker's DoWork starts with
    /// UiService.LanguageType, and UiService holds a ResourceDictionary (PresentationFramework, which
    /// Mono lacks); the public entries that start a worker also name Application.Current. So a test
    /// hands the service what a DoWork hands on, through the worker's own completion handler, and calls
    /// the steps that a DoWork calls by their names.
    /// </summary>
    internal static class ServiceAccess
    {
        /// <summary>
        /// A service holding the project, as after the new-project worker has completed with it.
        /// </summary>
        public static QMidiProjectService WithProject(QMidiProject project)
        {
            var service = new QMidiProjectService();
            Complete(service, "NewProjectBackgroundWorker_RunWorkerCompleted", project);
            return service;
        }

        /// <summary>
        /// A service holding a new project of the setting's series in the directory, with a new current
        /// IDB (Instrument DataBase/Song.idb3, not saved), as the new-project worker hands it on.
        /// </summary>
        public static QMidiProjectService WithNewIdb(string directory, IDemoSetting setting, out QMidiProject project)
        {
            project = new QMidiProject(System.IO.Path.Combine(directory, "Song.mpr3"));
            project.DemoSettings.Add(setting);
            project.DemoSettings.Current = setting;
            var service = new QMidiProjectService();
            IdbFile idb = service.CreateNewIdbFile(System.IO.Path.Combine(directory, "Instrument DataBase", "Song.idb3"));
            project.IdbFiles.Add(idb);
            project.CurrentIdbFile = idb;
            Complete(service, "NewProjectBackgroundWorker_RunWorkerCompleted", project);
            return service;
        }

        /// <summary>
        /// Runs a worker's completion handler with the result that its DoWork hands on.
        /// </summary>
        public static void Complete(QMidiProjectService service, string handler, object result)
        {
            Call(service, handler, null, new RunWorkerCompletedEventArgs(result, null, false));
        }

        /// <summary>
        /// Calls a non-public method of the service by its name (the overload that takes the arguments).
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = target.GetType()
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == name && m.GetParameters().Length == args.Length)
                .Single(m => m.GetParameters().Zip(args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
