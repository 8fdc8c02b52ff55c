/*
 * A test TrayController that replaces the device service with a dialog-driven fake. Starting it
 * fires service-ready, shows the test dialog on its UI thread, and pushes a running, functional
 * state. Restart and enable/disable only write text to the dialog. SetActionList injects
 * management actions directly.
 */
using System;
using System.Collections.Generic;
using Bralara;
using ValneMex;
using System.Windows.Forms;

namespace QuaraTec.Test
{
  public class TestTrayController : TrayController
  {
    TestTrayIconDialog mDialog;
    ValneMex.Threads mTestThreads;

    public TestTrayController(ITray instance, Log log) : base(instance, log)
    {
      mDialog = new TestTrayIconDialog(this);
      mTestThreads = new ValneMex.Threads();
      // Work queued through mTestThreads runs on the dialog's thread.
      mTestThreads.Init(mDialog, null); // pass in the window to invoke on
    }

    internal void SetActionList(List<ValneMex.BrManagementAgentAction> list)
    {
      // Replaces the inherited current action list, then processes it as if it came from the
      // service.
      mCurrentActions = list;
      HandleCurrentActions();
    }

    protected override void StartDeviceService()
    {
      mDeviceService_OnServiceReady(null, new EventArgs());

      mTestThreads.InvokeOnUIThread(() => 
      {
        mDialog.Show();
      });

      var state = new BrUserStateRunning();
      var health = new BrHealthStatus(BrHealth.Functional);
      var args = new ValneMex.DeviceServiceSM.StateChangedArgs() { State = state, Health = health };
      // Feeds a fixed running, functional state through the normal state-change handler.
      DeviceServiceStateChanged(null, args);
    }

    public override void DoRestart()
    {
      mTestThreads.InvokeOnUIThread(() => mDialog.SetResultText("User requested restart of vSentry"));
    }

    public override void EnableDisable()
    {
      mTestThreads.InvokeOnUIThread(() => mDialog.SetResultText("User requested enable/disable of vSentry"));
    }

  }
}
