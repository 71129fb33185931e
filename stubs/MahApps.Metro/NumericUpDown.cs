// Stand-in for MahApps.Metro, written from what this program's code calls, not the real library.

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A number box: a TextBox with ▲/▼ repeat buttons, built in code (no theme file).
    /// <para>Value is a nullable double kept inside Minimum..Maximum. Changing Minimum or
    /// Maximum re-coerces Value. ValueChanged is raised on every change of Value, whether
    /// it comes from the user, from code, or from coercion.</para>
    /// <para>Typed text is parsed on Enter or when the text box loses focus; text that does
    /// not parse (including empty text) puts the shown value back. The buttons and the
    /// Up/Down keys add or subtract Interval.</para>
    /// </summary>
    public class NumericUpDown : UserControl
    {
        private readonly TextBox textBox;
        private readonly RepeatButton upButton;
        private readonly RepeatButton downButton;

        #region Dependency properties

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(double.MinValue, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(double.MaxValue, OnRangeChanged));

        public static readonly DependencyProperty IntervalProperty = DependencyProperty.Register(
            nameof(Interval), typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(1.0));

        public static readonly DependencyProperty StringFormatProperty = DependencyProperty.Register(
            nameof(StringFormat), typeof(string), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(string.Empty, OnStringFormatChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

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

        public double Interval
        {
            get { return (double)GetValue(IntervalProperty); }
            set { SetValue(IntervalProperty, value); }
        }

        /// <summary>
        /// Display format: a numeric format such as "N0" (used as value.ToString(format)),
        /// or a composite format such as "{0}%" (used with string.Format).
        /// </summary>
        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var box = (NumericUpDown)d;
            var v = (double?)baseValue;
            if (!v.HasValue)
                return null;
            double x = v.Value;
            if (double.IsNaN(x))
                return null;
            if (x > box.Maximum) x = box.Maximum;
            if (x < box.Minimum) x = box.Minimum;
            return (double?)x;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            box.ShowValue();
            box.OnValueChanged((double?)e.OldValue, (double?)e.NewValue);
        }

        /// <summary>
        /// Only Value is re-coerced here, unlike MahApps, which also keeps Maximum at or above
        /// Minimum. In this stub, if Minimum exceeds Maximum, CoerceValue clamps to Maximum and
        /// then to Minimum, so Minimum wins. For example, with Minimum 5 and Maximum 3, a Value of
        /// 4 becomes 3 and then 5.
        /// </summary>
        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnStringFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericUpDown)d).ShowValue();
        }

        #endregion

        public NumericUpDown()
        {
            textBox = new TextBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                MinWidth = 20,
            };
            textBox.LostKeyboardFocus += (s, e) => CommitText();
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;

            upButton = MakeButton("\u25B2");
            upButton.Click += (s, e) => Step(+1);
            downButton = MakeButton("\u25BC");
            downButton.Click += (s, e) => Step(-1);

            var buttons = new Grid();
            buttons.RowDefinitions.Add(new RowDefinition());
            buttons.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(upButton, 0);
            Grid.SetRow(downButton, 1);
            buttons.Children.Add(upButton);
            buttons.Children.Add(downButton);

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(textBox, 0);
            Grid.SetColumn(buttons, 1);
            root.Children.Add(textBox);
            root.Children.Add(buttons);

            MinHeight = 24;
            Content = root;
            ShowValue();
        }

        private static RepeatButton MakeButton(string glyph)
        {
            return new RepeatButton
            {
                Content = glyph,
                FontSize = 7,
                Width = 16,
                Padding = new Thickness(0),
                Focusable = false,
                IsTabStop = false,
            };
        }

        /// <summary>Raises <see cref="ValueChanged"/>.</summary>
        protected virtual void OnValueChanged(double? oldValue, double? newValue)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<double?>(oldValue, newValue, ValueChangedEvent));
        }

        /// <summary>
        /// Only Enter, Up and Down are handled here. By default MahApps also steps the value with
        /// the mouse wheel, which this stub ignores.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // Not marked handled, so a default (IsDefault) button still fires,
                    // after the typed value has been taken.
                    CommitText();
                    break;
                case Key.Up:
                    Step(+1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Step(-1);
                    e.Handled = true;
                    break;
            }
        }

        private void Step(int direction)
        {
            CommitText();
            double current = Value ?? 0.0;
            Value = current + direction * Interval;
            textBox.SelectAll();
        }

        /// <summary>Parses the typed text into Value, or puts the shown value back.</summary>
        private void CommitText()
        {
            double parsed;
            if (TryParse(textBox.Text, out parsed))
                Value = parsed;
            // Always redisplay: covers invalid text, and text that parsed to the same
            // (or a coerced) value and so raised no property change.
            ShowValue();
        }

        private static bool TryParse(string text, out double result)
        {
            result = 0;
            if (text == null)
                return false;
            var culture = CultureInfo.CurrentCulture;
            string t = text.Replace("%", string.Empty)
                           .Replace(culture.NumberFormat.PercentSymbol, string.Empty)
                           .Trim();
            if (t.Length == 0)
                return false;
            return double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, culture, out result)
                || double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
        }

        private void ShowValue()
        {
            if (textBox == null)
                return;
            textBox.Text = FormatValue(Value, StringFormat);
        }

        private static string FormatValue(double? value, string format)
        {
            if (!value.HasValue)
                return string.Empty;
            var culture = CultureInfo.CurrentCulture;
            try
            {
                if (string.IsNullOrEmpty(format))
                    return value.Value.ToString(culture);
                if (format.IndexOf('{') >= 0)
                    return string.Format(culture, format, value.Value);
                return value.Value.ToString(format, culture);
            }
            catch (FormatException)
            {
                return value.Value.ToString(culture);
            }
        }
    }
}
