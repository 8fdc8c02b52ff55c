/*
 * The calls the tray controller makes on the tray UI: it reports readiness, passes on management
 * actions, applies the user state and health, toggles intranet display and asks whether a popup is
 * showing.
 */
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Bralara;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ValneMex;


namespace QuaraTec
{
  public interface ITray
  {
    void OnReady();
    void HandleAction(BrManagementAgentAction action);
    void ApplyState(BrUserState state, BrHealthStatus health);
    bool ShowingPopup();
    void ShowOnIntranet(bool onIntranet);
  }
}
