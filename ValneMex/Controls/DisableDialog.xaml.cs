/*
 * Collects a reason for disabling in a modal WPF dialog; OK closes it with DialogResult true, and
 * Cancel closes it with false. While a reason is required, OK is refused with an error message
 * until non-blank text is entered. When the OEM property is true, the reason input is hidden and
 * no longer required.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Drawing;
using ValneMex.Properties;

namespace ValneMex.Controls
{
    /// <summary>
    /// Interaction logic for DisableDialog.xaml
    /// </summary>
    public partial class DisableDialog : Window
    {
        private bool mRequireReason;

        /// <summary>
        /// Whitespace-only input counts as empty, since "   " trims to length 0.
        /// </summary>
        private bool NoReason { get { return ReasonBox.Text.Trim().Length == 0; } }

        // Could return either the message given, or "No reason specified" if nothing was entered.
        public string Reason { get { return NoReason ? Properties.Resources.NoReasonSpecified : ReasonBox.Text; } }
        
        public DisableDialog(bool requireReason)
        {
            InitializeComponent();
            WarnIcon.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Warning.Handle,
                                                                                         Int32Rect.Empty,
                                                                                         BitmapSizeOptions.FromEmptyOptions());
            mRequireReason = requireReason;


            // hide the message input on an OEM system as it is not needed
            if (CppLibs.GetPropertyBoolean("IsOEMProduct"))
            {
                // Cleared along with hiding the panel, because the hidden box stays blank and OK
                // could otherwise never succeed.
                mRequireReason = false;
                ReasonPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open after the message so the user can type a reason and try again.
            if (NoReason && mRequireReason)
            {
                System.Windows.MessageBox.Show(Properties.Resources.DisableReasonInvalidMsg, Properties.Resources.GenericTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
