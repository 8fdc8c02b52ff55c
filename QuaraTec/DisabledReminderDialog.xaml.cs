/*
 * A small WPF window placed in the bottom-right corner of the primary screen. A click reports
 * through a callback whether enabling is allowed. Closing fades the window out over one second.
 * Popup first puts the window offscreen and shows it, so that it has a real size and a
 * presentation source, then moves it into the corner.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Bralara;
using QuaraTec.Properties;

namespace QuaraTec
{
  /// <summary>
  /// Interaction logic for DisabledReminderDialog.xaml
  /// </summary>
  public partial class DisabledReminderDialog : Window
  {
    public delegate void OnReminderClick(bool enableVSentry);
    private OnReminderClick mOnReminderClick;
    private bool mCanEnable;

    public DisabledReminderDialog(OnReminderClick onReminderClick, bool unlicensed)
    {
      mOnReminderClick = onReminderClick;
      // When unlicensed, a click reports false and the description text is swapped.
      mCanEnable = !unlicensed;
      InitializeComponent();

      if (unlicensed)
      {
        Description.Text = QuaraTec.Properties.Resources.DisabledUnlicensedReminder;
      }
      WarnIcon.Source = Imaging.CreateBitmapSourceFromHIcon(
            SystemIcons.Warning.Handle,
            Int32Rect.Empty,
            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
    }

    public void Popup()
    {
      var offscreenPoint = TrayIcon.GetOffscreenBottomRight();
      Left = offscreenPoint.X;
      Top = offscreenPoint.Y;
      Show();
      WindowState = WindowState.Normal;

      // Available only after Show, which is why the window is first shown offscreen.
      var source = System.Windows.PresentationSource.FromVisual(this);

      if (source != null &&
          source.CompositionTarget != null)
      {
        // Converts device pixels to device-independent units, e.g. at 150% scaling a 1920x1080
        // corner becomes 1280x720.
        System.Windows.Media.Matrix m = source.CompositionTarget.TransformFromDevice;
        System.Windows.Point targetPoints = m.Transform(TrayIcon.GetPrimaryScreenBottomRight());

        // Lines up the window's right and bottom edges with the screen corner.
        Left = targetPoints.X - this.ActualWidth;
        Top = targetPoints.Y - this.ActualHeight;
      }

      Topmost = true;
    }

    public void ClosePopup()
    {
      Close();
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
      mOnReminderClick(mCanEnable);
      // Goes through Window_Closing, so the window fades out rather than vanishing.
      Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // The first close is cancelled in favour of the fade. Removing the handler lets the Close
      // from the fade's Completed actually close the window instead of starting the fade again.
      Closing -= Window_Closing;
      e.Cancel = true;
      var fadeOut = new DoubleAnimation(
          0.0, TimeSpan.FromSeconds(1));
      fadeOut.Completed += (s, _) => Close();
      this.BeginAnimation(OpacityProperty, fadeOut);
    }
  }
}
