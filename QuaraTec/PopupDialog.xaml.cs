/*
 * A modal-style window that shows a TrayAction's caption and text. Its two buttons are wired to
 * the action's Confirm and Cancel delegates, and a button is hidden when its delegate is null.
 * When Cancel exists, closing the window any other way also counts as cancelling.
 */
using System.Windows;
using Bralara;
using ValneMex;

namespace QuaraTec
{
  public partial class PopupDialog : Window
  {
    private TrayAction mTrayAction;
    public bool PopupClosing { get; private set; }

    public PopupDialog(TrayAction action)
    {
      InitializeComponent();

      mTrayAction = action;

      WarningShield.Source = Bralara.Utils.LoadIconBitmapSource(
          Bralara.Utils.IconType.WarningShield,
          Bralara.Utils.IconSize.LargeIcon);
      Headline.Text = action.Caption;
      Description.Text = action.Text;

      if (action.Confirm != null)
      {
        Button1.Click += (o, i) => Confirm();
      }
      else
      {
        Button1.Visibility = Visibility.Collapsed;
      }

      if (action.Cancel != null)
      {
        Button2.Click += (o, i) => Cancel();
        // Closed also fires after Confirm or Cancel call Close. The flag they set first stops
        // Cancel from running a second time.
        Closed += (o, e) => { if (!PopupClosing) Cancel(); };
      }
      else
      {
        Button2.Visibility = Visibility.Collapsed;
      }
    }

    private void Confirm()
    {
      mTrayAction.Confirm();
      // Must be set before Close so the Closed handler sees it.
      PopupClosing = true;
      Close();
    }

    private void Cancel()
    {
      mTrayAction.Cancel();
      PopupClosing = true;
      Close();
    }

    public bool IsShowing(TrayAction trayAction)
    {
      // Lets the caller tell whether this window already shows an equivalent action.
      return trayAction.Matches(mTrayAction);
    }
    public void Popup()
    {
      var offscreenPoint = TrayIcon.GetOffscreenBottomRight();
      Left = offscreenPoint.X;
      Top = offscreenPoint.Y;
      Show();
      WindowState = WindowState.Normal;

      var source = System.Windows.PresentationSource.FromVisual(this);

      if (source != null &&
          source.CompositionTarget != null)
      {
        System.Windows.Media.Matrix m = source.CompositionTarget.TransformFromDevice;
        System.Windows.Point targetPoints = m.Transform(TrayIcon.GetPrimaryScreenBottomRight());

        // Leaves a 3-unit margin from the screen corner.
        Left = targetPoints.X - ActualWidth - 3;
        Top  = targetPoints.Y - ActualHeight - 3;
      }

      // Unlike the reminder dialog, this one takes activation and focus so its buttons can get
      // input.
      Activate();
      Topmost = true;
      this.Focus();
    }
  }
}
