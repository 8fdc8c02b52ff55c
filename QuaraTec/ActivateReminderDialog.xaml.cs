/*
 * A small reminder window that reports back through two callbacks: one when the activate button is
 * pressed and one when the window closes, carrying the checkbox state. Popup switches to a black
 * and white palette in high contrast mode. It shows the window at an off-screen point to learn its
 * rendered size, then moves it to the primary screen's bottom-right corner and keeps it on top.
 * Every way of closing, including the activate button, ends in Window_Closed, so the close
 * callback runs for each of them.
 */
using ValneMex;
using System;
using System.Windows;
using System.Windows.Media;

namespace QuaraTec
{
    public partial class ActivateReminderDialog : Window
    {
        public delegate void OnReminderClick();
        public delegate void OnReminderClose(bool dontRemindAgain);
        private OnReminderClick mOnReminderClick;
        private OnReminderClose mOnReminderClose;

        public ActivateReminderDialog(OnReminderClick onReminderClick, OnReminderClose onReminderClose)
        {
            mOnReminderClick = onReminderClick;
            mOnReminderClose = onReminderClose;

            InitializeComponent();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Bralara.Utils.FixImageResolution(ProductIcon, this);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) checkbox counts as not
            // checked.
            mOnReminderClose.Invoke(DontRemindAgain.IsChecked == true);
        }

        private void CheckHighContrastMode()
        {
            // Replaces entries in this window's resource dictionary only when high contrast is on.
            // It is called from Popup before Show.
            if (!HighContrastHelper.IsHighContrastMode()) return;

            this.Resources["PopupBgColor"] = Brushes.Black;
            this.Resources["PopupBorderColor"] = Brushes.White;
            this.Resources["PopupTitleColor"] = Brushes.White;
            this.Resources["PopupTextColor"] = Brushes.White;
            this.Resources["ButtonBgColor"] = Brushes.Black;
            this.Resources["ButtonFgColor"] = Brushes.White;
            this.Resources["ButtonMouseOverColor"] = Brushes.Black;
            this.Resources["ButtonPressedColor"] = Brushes.Black;
            this.Resources["ButtonBorderColor"] = Brushes.White;
            this.Resources["ButtonMouseOverBorderColor"] = Brushes.DarkGray;
            this.Resources["ButtonPressedBorderColor"] = Brushes.DarkGray;
            this.Resources["CheckboxColor"] = Brushes.White;
            this.Resources["CheckboxMouseOverColor"] = Brushes.DarkGray;
            this.Resources["CheckboxPressedColor"] = Brushes.DarkGray;
            this.Resources["CloseButtonColor"] = Brushes.White;
            this.Resources["CloseButtonMouseOverColor"] = Brushes.DarkGray;
            this.Resources["CloseButtonPressedColor"] = Brushes.DarkGray;
            this.Resources["ButtonBorderThickness"] = new Thickness(1);
        }

        public void Popup()
        {
            CheckHighContrastMode();

            // The window is placed off screen first, because the final position depends on
            // ActualWidth and ActualHeight, which are only known after Show.
            Point bottom_right = TrayIcon.GetOffscreenBottomRight();

            this.Left = bottom_right.X;
            this.Top = bottom_right.Y;

            this.Show();
            this.WindowState = System.Windows.WindowState.Normal;

            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null && source.CompositionTarget != null)
            {
                // Can't use FromDevice since we run in sta and this.IsInitialized is false
                System.Windows.Media.Matrix m = source.CompositionTarget.TransformFromDevice;

                // Recalculate based on actual size after Show.
                Point b = m.Transform(TrayIcon.GetPrimaryScreenBottomRight());
                // TransformFromDevice converts the corner from device pixels to WPF units. For
                // example, a corner of (1920, 1040) and a 300 by 120 window give Left 1604 and Top
                // 904, leaving a 16 unit margin.
                this.Left = b.X - this.ActualWidth - 16;
                this.Top = b.Y - this.ActualHeight - 16;
            }

            this.Topmost = true;
        }

        public void ClosePopup()
        {
            this.Close();
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Close still raises Window_Closed, so the close callback also runs, after the click
            // callback.
            mOnReminderClick.Invoke();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
