/*
 * Keeps any object in a Data dependency property on a Freezable, so the proxy can sit as a
 * resource and pass a bound value to places a binding path cannot reach.
 */
using System.Windows;

namespace QMelody.Ui.Dependencies
{
    /// <summary>
    /// パス指定で指定できないデータをバインディングするためのプロキシ
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// バインドするデータリソースのプロパティ
        /// </summary>
        /// <returns></returns>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy));
        /// <summary>
        /// バインドするデータリソースのインスタンスを指定する
        /// </summary>
        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
        /// <summary>
        /// インスタンス取得時の処理
        /// </summary>
        /// <returns></returns>
        protected override Freezable CreateInstanceCore()
        {
            // Freezable requires this override so cloning can create a new, empty proxy. Data is
            // then copied through the dependency-property system.
            return new BindingProxy();
        }
    }
}
