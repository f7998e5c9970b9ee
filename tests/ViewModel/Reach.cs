namespace Q_Midi.Tests.ViewModel
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Reaches what a view model receives or keeps where no public member under Mono leads to it:
    /// the project service's events, which only the service's own workers raise, and the figures that
    /// a view model shows through getters that name UiService (a class holding ResourceDictionary
    /// fields, so it cannot load without PresentationFramework).
    /// </summary>
    internal static class Reach
    {
        /// <summary>
        /// Raises a field-like event of the source, as the source itself would, to every subscriber.
        /// </summary>
        public static void Raise(object source, string eventName, EventArgs args)
        {
            FieldInfo field = source.GetType().GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic);
            var handler = (Delegate)field.GetValue(source);
            if (handler == null)
            {
                throw new InvalidOperationException(eventName + " has no subscriber.");
            }
            try
            {
                handler.DynamicInvoke(source, args);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Reads a private field of the target.
        /// </summary>
        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// A new folder under the temp path.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "QMidiVmTest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
