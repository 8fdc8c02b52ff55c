/*
 * Detects the Windows high-contrast setting and overwrites shared color, brush and thickness
 * entries of a WPF resource dictionary with a black, white and gray scheme. IsHighContrastMode
 * reads the system flag through Windows Forms. SetHighContrastAppearance only writes values and
 * keeps no copy of the previous ones, so nothing here can restore them.
 */
using System.Windows;
using System.Windows.Media;
namespace ValneMex {
    public static class HighContrastHelper {
        /// <summary>
        /// This WPF helper uses the Windows Forms SystemInformation class, so the assembly must
        /// reference System.Windows.Forms.
        /// </summary>
        public static bool IsHighContrastMode()
        {
            return System.Windows.Forms.SystemInformation.HighContrast;
        }

        public static void SetHighContrastAppearance(ResourceDictionary resources)
        {
            // Must change shared resources via 'resources[key] = ...', not via '= resources[key] as ...'
            // This ensures that each window gets the new values when reloading the brush resources.

            // Keys in Defaults.xaml
            resources["HeaderGradientStart"] = Colors.Black;
            resources["HeaderGradientStop"] = Colors.Black;
            resources["HeaderTextColor"] = Brushes.White;
            resources["BgColor"] = Brushes.Black;
            resources["TextColor"] = Brushes.White;
            resources["DarkLineColor"] = Brushes.DimGray;
            resources["LightLineColor"] = Brushes.Black;
            resources["ButtonBgColor"] = Brushes.Black;
            resources["ButtonFgColor"] = Brushes.White;
            resources["ButtonMouseOverColor"] = Brushes.Black;
            resources["ButtonPressedColor"] = Brushes.Black;
            resources["ButtonDisabledBgColor"] = Brushes.Black;
            resources["ButtonDisabledFgColor"] = Brushes.DimGray;
            resources["ButtonBorderColor"] = Brushes.White;
            resources["ButtonMouseOverBorderColor"] = Brushes.DarkGray;
            resources["ButtonPressedBorderColor"] = Brushes.DarkGray;
            resources["ButtonDisabledBorderColor"] = Brushes.DimGray;
            resources["ComboOpenColor"] = Brushes.Black;
            resources["ComboPopupColor"] = Brushes.Black;
            resources["ComboHighlightColor"] = Brushes.Green;
            resources["ComboArrowColor"] = Brushes.White;
            resources["ComboArrowMouseOverColor"] = Brushes.White;
            resources["ComboArrowPressedColor"] = Brushes.White;
            resources["ComboArrowDisabledColor"] = Brushes.DimGray;
            resources["CheckboxColor"] = Brushes.White;
            resources["CheckboxMouseOverColor"] = Brushes.DarkGray;
            resources["CheckboxPressedColor"] = Brushes.DarkGray;
            resources["CheckboxDisabledColor"] = Brushes.DimGray;
            resources["ButtonBorderThickness"] = new Thickness(1);
            resources["ComboPopupBorderThickness"] = new Thickness(1);

            // HeaderGradient must already exist as a LinearGradientBrush; otherwise the as cast
            // yields null and Clone throws NullReferenceException. Storing a fresh copy under the
            // same key, following the rule above, makes the dictionary report a changed entry so
            // windows reload the brush.
            LinearGradientBrush headerGradient = resources["HeaderGradient"] as LinearGradientBrush;
            resources["HeaderGradient"] = headerGradient.Clone();
        }
    }
}
