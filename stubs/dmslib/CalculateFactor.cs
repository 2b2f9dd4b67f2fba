// Replacement of the outside library dmslib (the monitoring system's library), written for this
// project from its callers: the dialog that works out the factor of an input (such as a frequency
// input) from readings of the input and the real value they stand for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace dmslib
{
    public class CalculateFactor : Window
    {
        private readonly dct.LngDictionary dictionary;
        private readonly bool negativeAllowed;
        private readonly TextBox nameBox;
        private readonly TextBox readingsBox;
        private readonly TextBox realValueBox;
        private readonly TextBlock averageText = new TextBlock() { Margin = new Thickness(4) };
        private readonly TextBlock factorText = new TextBlock() { Margin = new Thickness(4) };
        private readonly Button okButton;
        private double average;
        private double factor;

        /// <summary>
        /// The user types readings of the input (space separated; the given ones to start with)
        /// and the real value in the channel's unit; factor = real value / average of the readings.
        /// frequencyInput labels the readings in Hz; nameEditable lets the user change the name;
        /// negativeAllowed accepts a negative factor.
        /// </summary>
        public CalculateFactor(MainData mainData, dct.LngDictionary dictionary, string channelName, string channelUnit,
            List<double> readings, bool frequencyInput, bool nameEditable, bool negativeAllowed)
        {
            this.dictionary = dictionary;
            this.negativeAllowed = negativeAllowed;
            Title = Text("Factor");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            nameBox = new TextBox() { Text = channelName ?? "", IsReadOnly = !nameEditable, Margin = new Thickness(4) };
            readingsBox = new TextBox() { Margin = new Thickness(4) };
            if (readings != null)
            {
                readingsBox.Text = string.Join(" ", readings.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
            }
            realValueBox = new TextBox() { Margin = new Thickness(4) };
            okButton = new Button() { Content = Text("OK"), Width = 80, Margin = new Thickness(4), IsDefault = true };
            Button cancelButton = new Button() { Content = Text("Cancel"), Width = 80, Margin = new Thickness(4), IsCancel = true };
            okButton.Click += (s, e) => DialogResult = true;
            readingsBox.TextChanged += (s, e) => Calculate();
            realValueBox.TextChanged += (s, e) => Calculate();

            string unit = string.IsNullOrEmpty(channelUnit) ? "" : " [" + Text(channelUnit) + "]";
            Grid grid = new Grid() { Margin = new Thickness(8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow(grid, Text("Channel"), nameBox);
            AddRow(grid, Text("Readings") + (frequencyInput ? " [Hz]" : ""), readingsBox);
            AddRow(grid, Text("RealValue") + unit, realValueBox);
            AddRow(grid, Text("Average"), averageText);
            AddRow(grid, Text("Factor"), factorText);
            StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            AddRow(grid, "", buttons);
            Content = grid;
            Calculate();
        }

        /// <summary>
        /// Shows the dialog modally; true on OK, with the name, the factor and the readings' average.
        /// </summary>
        public bool ShowWindow(out string name, out double factor, out double average)
        {
            bool ok = ShowDialog() == true;
            name = nameBox.Text;
            factor = ok ? this.factor : 0;
            average = ok ? this.average : 0;
            return ok;
        }

        /// <summary>
        /// Works out the average and the factor; OK stays disabled while an entry does not parse,
        /// the average is 0 or the factor is negative where that is not allowed.
        /// </summary>
        private void Calculate()
        {
            string[] parts = readingsBox.Text.Split(new[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<double> values = new List<double>();
            foreach (string part in parts)
            {
                double value;
                if (!ConvertDouble.TryConvertToDouble(part, out value))
                {
                    values = null;
                    break;
                }
                values.Add(value);
            }
            double real;
            bool valid = false;
            if (values != null && values.Count > 0 && values.Average() != 0
                && ConvertDouble.TryConvertToDouble(realValueBox.Text, out real))
            {
                average = values.Average();
                factor = real / average;
                valid = negativeAllowed || factor >= 0;
            }
            averageText.Text = values != null && values.Count > 0 ? ConvertDouble.ToString(values.Average(), 4) : "-";
            factorText.Text = valid ? ConvertDouble.ToString(factor, 6) : "-";
            okButton.IsEnabled = valid;
        }

        private static void AddRow(Grid grid, string label, UIElement element)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            TextBlock text = new TextBlock() { Text = label, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(text, row);
            Grid.SetRow(element, row);
            Grid.SetColumn(element, 1);
            grid.Children.Add(text);
            grid.Children.Add(element);
        }

        private string Text(string key)
        {
            return dictionary != null ? dictionary.Translate(key) : key;
        }
    }
}
