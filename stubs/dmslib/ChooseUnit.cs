// Replacement of the outside library dmslib (the monitoring system's library), written for this
// project from its callers: the Yes/No question box, the monitoring system's catalogue of units and
// the dialog that picks a unit from it.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace dmslib
{
    public static class MyMessageBox
    {
        /// <summary>
        /// Asks a Yes/No question; true for Yes.
        /// </summary>
        public static bool ShowWindow(Window owner, string text, string caption)
        {
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }
    }

    public class UnitConverter
    {
        public class unitType
        {
            public string name { get; set; }
            public string nameUser { get; set; }
        }

        // The catalogue: quantity, unit name.
        internal static readonly string[][] Units = new string[][]
        {
            new[] { "pressure", "bar" }, new[] { "pressure", "mbar" }, new[] { "pressure", "kPa" },
            new[] { "pressure", "MPa" }, new[] { "pressure", "psi" },
            new[] { "temperature", "\u00B0C" }, new[] { "temperature", "K" },
            new[] { "flow", "l/min" }, new[] { "flow", "l/h" }, new[] { "flow", "m3/h" }, new[] { "flow", "l/s" },
            new[] { "volume", "l" }, new[] { "volume", "m3" },
            new[] { "length", "mm" }, new[] { "length", "cm" }, new[] { "length", "m" },
            new[] { "speed", "rpm" },
            new[] { "voltage", "V" }, new[] { "voltage", "mV" },
            new[] { "current", "mA" }, new[] { "current", "A" },
            new[] { "time", "s" }, new[] { "time", "min" }, new[] { "time", "h" },
            new[] { "frequency", "Hz" },
            new[] { "ratio", "%" }
        };
    }

    public class ChooseUnit
    {
        private readonly dct.LngDictionary dictionary;

        public ChooseUnit(MainData mainData, dct.LngDictionary dictionary)
        {
            this.dictionary = dictionary;
        }

        public bool ShowWindow(Window owner, ref UnitConverter.unitType unit)
        {
            return ShowWindow(owner, ref unit, null);
        }

        /// <summary>
        /// Lists the catalogue's units (only those of the quantity, such as "time", where one is
        /// given). On OK the unit is the chosen one and the result is true.
        /// </summary>
        public bool ShowWindow(Window owner, ref UnitConverter.unitType unit, string quantity)
        {
            ListBox list = new ListBox() { Height = 260, Margin = new Thickness(8) };
            foreach (string[] entry in UnitConverter.Units.Where(x => string.IsNullOrEmpty(quantity)
                || string.Equals(x[0], quantity, StringComparison.OrdinalIgnoreCase)))
            {
                ListBoxItem item = new ListBoxItem() { Content = Text(entry[1]) + "   (" + Text(entry[0]) + ")", Tag = entry[1] };
                list.Items.Add(item);
                if (unit != null && unit.name == entry[1])
                {
                    list.SelectedItem = item;
                }
            }

            Window window = new Window()
            {
                Title = Text("Unit"),
                Owner = owner,
                Width = 280,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            Button ok = new Button() { Content = Text("OK"), Width = 80, Margin = new Thickness(4), IsDefault = true, IsEnabled = list.SelectedItem != null };
            Button cancel = new Button() { Content = Text("Cancel"), Width = 80, Margin = new Thickness(4), IsCancel = true };
            ok.Click += (s, e) => window.DialogResult = true;
            list.SelectionChanged += (s, e) => ok.IsEnabled = list.SelectedItem != null;
            list.MouseDoubleClick += (s, e) =>
            {
                if (list.SelectedItem != null)
                {
                    window.DialogResult = true;
                }
            };

            StackPanel buttons = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(4) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel content = new StackPanel();
            content.Children.Add(list);
            content.Children.Add(buttons);
            window.Content = content;

            if (window.ShowDialog() != true || list.SelectedItem == null)
            {
                return false;
            }
            unit = new UnitConverter.unitType() { name = (string)((ListBoxItem)list.SelectedItem).Tag, nameUser = null };
            return true;
        }

        private string Text(string key)
        {
            return dictionary != null ? dictionary.Translate(key) : key;
        }
    }
}
