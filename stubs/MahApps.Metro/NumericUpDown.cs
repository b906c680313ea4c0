// Stand-in for MahApps.Metro's NumericUpDown (the library is not served): a text box holding a
// nullable number kept within Minimum and Maximum.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Derives from TextBox, so there are no up/down buttons and no arrow-key or wheel stepping,
    /// unlike MahApps, whose NumericUpDown is a templated Control with them.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, OnRangeChanged));

        /// <summary>
        /// A plain CLR event here, not the routed ValueChanged event MahApps raises, so handlers
        /// further up the visual tree never see it.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            NumericUpDown box = (NumericUpDown)d;
            double? number = (double?)value;
            if (number == null)
            {
                return null;
            }
            return System.Math.Min(System.Math.Max(number.Value, box.Minimum), box.Maximum);
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown box = (NumericUpDown)d;
            string text = e.NewValue == null ? "" : ((double)e.NewValue).ToString(CultureInfo.CurrentCulture);
            if (box.Text != text)
            {
                box.Text = text;
            }
            box.ValueChanged?.Invoke(box, new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
            {
                Value = number;
            }
            else if (Text.Length == 0)
            {
                Value = null;
            }
        }
    }
}
