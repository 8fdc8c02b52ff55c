/*
 * The tray menu commands and state-fetching control that the tray UI calls on its controller, plus
 * the protected/unprotected icon kinds.
 */
using ValneMex;
using Bralara;

namespace QuaraTec
{
  public interface ITrayController
  {
    void OpenStatusMonitor();
    void OpenDesktopConsole();
    void StartFetchingState(Threads threads);
    void StopFetchingState();
    void DoRestart();
    void EnableDisable();
    void MgmtActionUserDisableVSentry();
    void MgmtActionLicenseExpiring();
  }

  public enum TrayIconType
  {
    Protected,
    Unprotected
  }
}
