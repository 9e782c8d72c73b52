/*
 * Code-behind for the script variable editor. It adds and removes entries in the options'
 * JsVariablesList and keeps Coordinate3DInput controls in step with variables that hold a map
 * location. A location may be stored as a Point3D or as an "x,y,z" string, and the input is loaded
 * from either form. Every coordinate edit writes a Point3D back into the variable. After list
 * changes, the VsJsVariables view is refreshed so the bound list shows the new contents.
 */
using VeldaLin.Controls;
using VeldaLin.Entities;
using VeldaLin.Enums;
using VeldaLin.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VeldaLin.Views.Settings
{
    public partial class ViewJSVariables : ContextAwareResourceDictionary
    {
        public ViewJSVariables()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any typed text that contains a character outside 0-9 is marked handled and discarded, so
        /// minus signs and decimal points are rejected too.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            Option opt = Context.options as Option;
            // The name comes from the current count, counted on past names in use: with three
            // variables present, the new one is "Var3", or "Var4" when "Var3" is taken.
            int number = opt.JsVariablesList.Count;
            while (opt.JsVariablesList.Exists(variable => variable.Name == $"Var{number}")) number++;
            opt.JsVariablesList.Add(new JsVariable()
            {
                Name = $"Var{number}",
                Type = JsVariableTypes.Integer,
                Value = string.Empty,
            });

            GetOptions()?.VsJsVariables.View.Refresh();
        }

        private void delButton_Click(object sender, RoutedEventArgs e)
        {
            Option opt = Context.options as Option;
            // The row's variable is the button's DataContext. If the click comes from any other
            // source, the list is left unchanged but the view is still refreshed.
            if (sender is Button button && button.DataContext is JsVariable jsVariable)
            {
                opt.JsVariablesList.Remove(jsVariable);
            }

            GetOptions()?.VsJsVariables.View.Refresh();
        }

        private void LocationInput_Loaded(object sender, RoutedEventArgs e)
        {
            Coordinate3DInput input = (Coordinate3DInput)sender;
            SyncLocationInput(input);
            // Removing the handler before adding it ensures that a control loaded more than once
            // has only one handler attached.
            input.CoordinateChanged -= LocationInput_CoordinateChanged;
            input.CoordinateChanged += LocationInput_CoordinateChanged;
        }

        private void LocationInput_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Row containers can be reused for another variable, so the input is reloaded from the
            // new DataContext.
            SyncLocationInput((Coordinate3DInput)sender);
        }

        /// <summary>
        /// Detaching on unload stops a removed input from writing into its variable.
        /// </summary>
        private void LocationInput_Unloaded(object sender, RoutedEventArgs e)
        {
            ((Coordinate3DInput)sender).CoordinateChanged -= LocationInput_CoordinateChanged;
        }

        private void LocationInput_CoordinateChanged(object sender, EventArgs e)
        {
            Coordinate3DInput input = (Coordinate3DInput)sender;
            if (input.DataContext is JsVariable jsVariable)
            {
                // This replaces a string value with a Point3D, so after the first edit the value
                // is always a Point3D.
                jsVariable.Value = new Point3D(input.X, input.Y, input.Z);
            }
        }

        private static void SyncLocationInput(Coordinate3DInput input)
        {
            JsVariable jsVariable = input.DataContext as JsVariable;
            input.SetZonePoint(GetLocation(jsVariable?.Value));
        }

        /// <summary>
        /// Example: " 10, -20 ,30" gives (10, -20, 30). Null, "10,20" or "a,b,c" fall through to a
        /// default-constructed Point3D.
        /// </summary>
        private static Point3D GetLocation(object value)
        {
            if (value is Point3D point3D)
            {
                return point3D;
            }

            if (value is string text && !string.IsNullOrWhiteSpace(text))
            {
                string[] parts = text.Split(',');
                int x;
                int y;
                int z;
                if (parts.Length == 3 &&
                    int.TryParse(parts[0].Trim(), out x) &&
                    int.TryParse(parts[1].Trim(), out y) &&
                    int.TryParse(parts[2].Trim(), out z))
                {
                    return new Point3D(x, y, z);
                }
            }

            return new Point3D();
        }

        private Option GetOptions()
        {
            return Context?.options as Option;
        }
    }
}
