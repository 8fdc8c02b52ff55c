using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ValneMex;

namespace QuaraTec.Test
{
  public partial class TestTrayIconDialog : Form
  {
    private TestTrayController mController;

    public TestTrayIconDialog(TestTrayController controller)
    {
      InitializeComponent();

      mController = controller;
      // Lists every action type. The checked ones become the action list when Set actions is
      // pressed.
      foreach (ManageabilityLib.ManagementAgentActionType type in Enum.GetValues(typeof(ManageabilityLib.ManagementAgentActionType)))
      {
        actionsListBox.Items.Add(type);
      }
    }

    private void setActionsButton_Click(object sender, EventArgs e)
    {
      var list = new List<BrManagementAgentAction>();
      foreach (ManageabilityLib.ManagementAgentActionType type in actionsListBox.CheckedItems)
      {
        // Each action carries only its type. Every other field keeps its default.
        list.Add(new BrManagementAgentAction(new ManageabilityLib.ManagementAgentAction() { action = type }));
      }
      mController.SetActionList(list);
    }

    private void restartButton_Click(object sender, EventArgs e)
    {
      mController.DoRestart();
    }

    private void enableDisableButton_Click(object sender, EventArgs e)
    {
      mController.EnableDisable();
    }

    public void SetResultText(string text)
    {
      resultLabel.Text = text;
    }
  }
}
