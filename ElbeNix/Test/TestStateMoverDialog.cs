/*
 * A test dialog that lets a user step four separate pieces of state forward or back and shows a
 * description of each. Each Prev/Next button pair calls the matching delegate passed to the
 * constructor with Backward or Forward. The dialog keeps no state of its own: the caller moves its
 * state and then pushes the new text back through the Set methods.
 */
using System;
using System.Windows.Forms;

namespace ElbeNix.Test
{
    public partial class TestStateMoverDialog : Form
    {
        /// <summary>
        /// None is never sent by any button here; only Forward and Backward are.
        /// </summary>
        public enum ChangeDirection { Forward, Backward, None }

        /// <summary>
        /// Stored as given with no null check, so each delegate must be non-null before its buttons
        /// are clicked.
        /// </summary>
        private Action<ChangeDirection> StateAction;
        private Action<ChangeDirection> BMSStateAction;
        private Action<ChangeDirection> PolicyStateAction;
        private Action<ChangeDirection> LicenseStateAction;

        public TestStateMoverDialog(
            Action<ChangeDirection> stateAction,
            Action<ChangeDirection> bmsStateAction,
            Action<ChangeDirection> policyStateAction,
            Action<ChangeDirection> licenseStateAction
            )
        {
            InitializeComponent();

            StateAction = stateAction;
            BMSStateAction = bmsStateAction;
            PolicyStateAction = policyStateAction;
            LicenseStateAction = licenseStateAction;
        }

        private void nextStateButton_Click(object sender, EventArgs e)
        {
            StateAction.Invoke(ChangeDirection.Forward);
        }

        private void prevStateButton_Click(object sender, EventArgs e)
        {
            StateAction.Invoke(ChangeDirection.Backward);
        }

        private void nextBmsStateButton_Click(object sender, EventArgs e)
        {
            BMSStateAction.Invoke(ChangeDirection.Forward);
        }

        private void prevBmsStateButton_Click(object sender, EventArgs e)
        {
            BMSStateAction.Invoke(ChangeDirection.Backward);
        }

        private void nextPolicyStateButton_Click(object sender, EventArgs e)
        {
            PolicyStateAction.Invoke(ChangeDirection.Forward);
        }

        private void prevPolicyStateButton_Click(object sender, EventArgs e)
        {
            PolicyStateAction.Invoke(ChangeDirection.Backward);
        }

        private void nextLicenseStateButton_Click(object sender, EventArgs e)
        {
            LicenseStateAction.Invoke(ChangeDirection.Forward);
        }

        private void prevLicenseStateButton_Click(object sender, EventArgs e)
        {
            LicenseStateAction.Invoke(ChangeDirection.Backward);
        }

        public void SetStateLabels(string summary, string detail)
        {
            // Control.Invoke runs the lambda synchronously on the label's UI thread, so a
            // worker-thread caller waits until the text is applied. The label's window handle must
            // already exist when this is called. Both labels change in one call, so they never
            // show a summary and detail from different states.
            summaryLabel.Invoke(new Action(() =>
            {
                summaryLabel.Text = summary;
                detailLabel.Text = detail;
            }));
        }

        public void SetBMSStateLabel(string summary)
        {
            // Same marshalling as SetStateLabels, for one label only.
            bmsStateLabel.Invoke(new Action(() =>
            {
                bmsStateLabel.Text = summary;
            }));
        }

        public void SetPolicyStateLabel(string summary)
        {
            policyStateLabel.Invoke(new Action(() =>
            {
                policyStateLabel.Text = summary;
            }));
        }

        public void SetLicenseStateLabel(string summary)
        {
            licenseStateLabel.Invoke(new Action(() =>
            {
                licenseStateLabel.Text = summary;
            }));
        }
    }
}
