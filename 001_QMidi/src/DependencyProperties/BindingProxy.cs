/*
 * Freezable holder for a single object in Data; being a Freezable, it can sit in resources and
 * still pick up a data context, so markup can bind through it.
 */
using System.Windows;

namespace Q_Midi.DependencyProperties
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this override so WPF can create copies of the proxy; it returns a
        /// new, empty instance.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return (object)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Data.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));
    }
}
