/*
 * Runs the console's main window. It shows protection, health, initialization, management policy,
 * license, security alert and support state, and passes user actions to an IController. The
 * constructor and MainAppWindow_Loaded set up logging, the controller, tabs, icons and settings
 * controllers, then call StartFetchingState. After that the controller reports back through the
 * public Show*, Set*, Update* and Refresh* methods, most of which hand their work to
 * mThreads.InvokeOnUIThread. Each new user state becomes a DesktopConsoleControls value that is
 * stored with the state and health and drawn by ShowStateInternal; ReShowState redraws that stored
 * trio when snoozes, policy or restrictions change. Prepare* methods only set fields, which
 * Loaded, SetWindowTitleAndPosition or DoLaunchActionsRequiringDeviceService read later. Bindings
 * read the public properties through DataContext = this, so each change to them is followed by an
 * explicit PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using ManageabilityLib;
using ValneMex;
using Bralara;
using System.Collections.ObjectModel;
using ElbeNix.Properties;

namespace ElbeNix
{
  public partial class ElbeNix_MainWindow : Window, IDesktopConsole, INotifyPropertyChanged
  {
    /// <summary>
    /// Shown in VersionLabel and, for non-OEM builds only, in the window title.
    /// </summary>
    private const string AppVersion = "4.0.4.511";

    private Log mLog = new Log("DesktopConsole MainWindow");
    /// <summary>
    /// Bound to this window's Dispatcher in the constructor. Every InvokeOnUIThread,
    /// SyncInvokeOnUIThread and DebugAssert_UIThread call in this class goes through it, so Init
    /// must run before any of them.
    /// </summary>
    private ValneMex.Threads mThreads = new ValneMex.Threads();
    /// <summary>
    /// Created in the constructor and replaced by SetTestMode. Every request, help launch and state
    /// fetch goes through whichever controller is held when the call happens.
    /// </summary>
    private IController mController;
    /// <summary>
    /// Help topic that ShowHealthStatus picks to match the current detail message;
    /// HealthStatusHelpIcon_Click passes it to LaunchHelpPage. It stays empty until the first
    /// health redraw.
    /// </summary>
    private string mHealthHelpTopic = "";
    /// <summary>
    /// The last state, controls and health given to ShowNewState. ReShowState redraws from these
    /// three and does nothing while any of them is still null.
    /// </summary>
    private BrUserState mCurrentUserState;
    private DesktopConsoleControls mCurrentControls;
    private BrHealthStatus mHealthStatus;
    /// <summary>
    /// License key last reported by UpdateLicenseInfo or last applied by the user. Editing copies
    /// it into the text box, and cancelling restores it.
    /// </summary>
    private string mCurrentLicenseKey = "";
    /// <summary>
    /// Left at its default of kStatusTab (value 0) unless PrepareToShowSettingsTab or
    /// PrepareToShowSupportTab runs before load.
    /// </summary>
    private InitialTab mInitialTab;
    /// <summary>
    /// Nullable so the window keeps its default placement unless PrepareLocation supplied
    /// coordinates.
    /// </summary>
    private Point? mInitialPos;
    /// <summary>
    /// Becomes true on the first Activated event, so BringToFront runs only once per window.
    /// </summary>
    private bool mWindowActivated = false;
    /// <summary>
    /// Set once activation has been requested. UpdateActivatedState ORs it into IsProductActivated,
    /// so the UI shows the product as activated before the controller confirms it.
    /// </summary>
    private bool mExpectProductActivation = false;
    /// <summary>
    /// Pending-action flags from the Prepare* methods. Each one is cleared right before its action
    /// runs, so a flag triggers its action at most once.
    /// </summary>
    private bool mEditLicensePending = false;
    private bool mActivateClickPending = false;
    private bool mEnableClickPending = false;
    /// <summary>
    /// Options captured by PrepareToActivate and passed to DoActivateButtonClick when the pending
    /// activation runs.
    /// </summary>
    private bool mAddToStartMenu = false;
    private bool mEnableCloudUpload = false;
    /// <summary>
    /// Texts from the controller's progress callbacks. UpdateSupportButtons and
    /// UpdateManagementButtons show each text in the progress area while the process runs and in
    /// the result area once it succeeds or fails.
    /// </summary>
    private string mErrorReportMessage = "";
    private string mErrorReportLocation = "";
    private string mClearLogsMessage = "";
    private string mUpdatePolicyMessage = "";
    /// <summary>
    /// The security table gets its ItemsSource and default sort only on the first visit to the
    /// security tab.
    /// </summary>
    private bool mLavaTableLoaded = false;
    /// <summary>
    /// True while the license edit panel replaces the status action panel. The apply handler and
    /// the Return key do nothing while it is false.
    /// </summary>
    private bool mEditingLicense = false;
    /// <summary>
    /// Starts true so the policy update button stays disabled until ShowBMSServer reports a
    /// configured server.
    /// </summary>
    private bool mDisableManagementUpdateButton = true;
    /// <summary>
    /// Feature controllers keep unsaved edits until SaveFeatures or RevertUnsavedFeatures. The
    /// controllers in mSettingsControllers are only refreshed from configuration by
    /// RefreshSettings.
    /// </summary>
    private List<FeatureController> mFeatureControllers = new List<FeatureController>();
    private List<IUIController> mSettingsControllers = new List<IUIController>();
    /// <summary>
    /// One ProcessState for each long-running action. A value of InProgress survives tab changes. A
    /// finished value is reset to None when the user leaves the tab that shows it.
    /// </summary>
    private ProcessState mErrorReportState = ProcessState.None;
    private ProcessState mClearLogsState = ProcessState.None;
    private ProcessState mUpdatePolicyState = ProcessState.None;
    /// <summary>
    /// Reused buffers that ShowSystemInfo clears and refills on each call before wrapping them in
    /// new read-only views.
    /// </summary>
    private List<SystemInfoEntry> mSoftwareInfoList = new List<SystemInfoEntry>();
    private List<SystemInfoEntry> mHardwareInfoList = new List<SystemInfoEntry>();
    /// <summary>
    /// Created in Loaded. ShowStateInternal stops it whenever the controls hide the progress bar,
    /// and ShowTemplatingState restarts or updates it.
    /// </summary>
    private InitializationProgressBarSmoother mProgressBarSmoother = null;
    /// <summary>
    /// Exists only when the product starts out unactivated, and is stopped once CheckActivation
    /// sees activation.
    /// </summary>
    private Timer mActivationCheckTimer;
    private Snoozer mSnoozer;
    private IUIController mLogLevel;
    /// <summary>
    /// Fills for the protection bullet: the first for protected and detect-only modes, the second
    /// for not protected, the third for any unknown mode.
    /// </summary>
    private SolidColorBrush ProtectionBrushProtected = Helpers.BrushFromHexRGB("#7cbd00");
    private SolidColorBrush ProtectionBrushDisabled = Helpers.BrushFromHexRGB("#d2d3d6");
    private SolidColorBrush ProtectionBrushUnknown = Helpers.BrushFromHexRGB("#828591");
    /// <summary>
    /// Caption brushes for the main tabs. CheckHighContrastMode replaces them before
    /// ShowSelectedMainTab first uses them.
    /// </summary>
    private SolidColorBrush SelectedTabTextBrush = Helpers.BrushFromHexRGB("#00b3ff");
    private SolidColorBrush NonSelectedTabTextBrush = Helpers.BrushFromHexRGB("#c1c1c1");
    /// <summary>
    /// The tabs that were selected when the last selection handler finished. Handlers call
    /// CheckUnsavedFeatureChanges before updating these fields, so during that check they still
    /// name the previous tab while SelectedItem already names the new one.
    /// </summary>
    private object mCurrentMainTab;
    private object mCurrentManagementSettingsTab;
    private object mCurrentSettingsTab;
    /// <summary>
    /// Header and direction of the last sort of the security table, used to toggle the direction
    /// when the same header is clicked again.
    /// </summary>
    private GridViewColumnHeader mSecurityLastHeaderClicked = null;
    private bool mSecurityLastAscending = false;

    /// <summary>
    /// The public properties below are plain auto-properties. A bound control sees a change only
    /// when code raises this event with the property's name, as ShowBMSServer, ShowBMSPolicy,
    /// SetDocumentCounters and UpdateActivatedState do by hand.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    public bool IsOEMProduct { get; set; }
    public bool IsProductActivated { get; set; }
    public string VersionLabel { get; set; }
    public string ManagementStatus { get; set; }
    public string BMSStatus { get; set; }
    public string BMSStatusDetail { get; set; }
    public string BMSServer { get; set; }
    public bool BMSConnectionSecure { get; set; }
    public string BMSGroup { get; set; }
    public string BMSPolicy { get; set; }
    public string BMSPolicyLastUpdate { get; set; }
    public string BMSPolicyLastCheck { get; set; }
    public string BMSPolicyNextCheck { get; set; }
    public string CountDocs { get; set; }
    public string CountPreviews { get; set; }
    public string CountWebPages { get; set; }
    public string CountVMs { get; set; }
    public string CumulativeDocs { get; set; }
    public string CumulativeWebPages { get; set; }

    public ElbeNix_MainWindow()
    {
      // Logging is set up first so the controller construction and property reads below can
      // already write to the log.
      mLog.Initialize();
      Log.InitLoggingDefaults();
      // mThreads needs the Dispatcher before any Invoke call, including calls made later from
      // controller callbacks.
      mThreads.Init(Dispatcher, mLog);
      
      mController = new MainWindowController(this);

      // Read only once, here. Every OEM-specific branch in titles, tabs, license, help and
      // security-file handling depends on this value.
      IsOEMProduct = CppLibs.GetPropertyBoolean("IsOEMProduct");
      IsProductActivated = mController.IsProductActivated();
      mLog.Info("IsProductActivated = " + IsProductActivated);
      // Fills the VersionLabel_Fmt resource with AppVersion and the Version value read under the
      // BrService CurrentVersion registry key.
      VersionLabel = String.Format(Properties.Resources.VersionLabel_Fmt, AppVersion, Utils.GetHKLMValue("System\\CurrentControlSet\\services\\BrService\\CurrentVersion", "Version"));

      // The counters start as "0" so the bound labels show a number before the first
      // SetDocumentCounters call.
      CountDocs = "0";
      CountPreviews = "0";
      CountWebPages = "0";
      CountVMs = "0";
      CumulativeDocs = "0";
      CumulativeWebPages = "0";
      
      // Every property above is assigned before InitializeComponent and the DataContext assignment
      // below, so the first binding pass reads them without any PropertyChanged.
      InitializeComponent();

      DataContext = this;
      Utils.RegisterForBringToFront(this);
    }

    public void SetTestMode()
    {
      // Must run before Loaded, because Loaded calls StartFetchingState on whatever controller
      // mController holds at that time.
      mController = new TestMainWindowController(this);
    }

    public void ExpectActivate()
    {
      // Only the fields change here, with no PropertyChanged; bindings pick up the value if this
      // runs before DataContext is assigned.
      mExpectProductActivation = true;
      IsProductActivated = true;
    }

    public void PrepareToShowSettingsTab()
    {
      // The settings tab is requested only when the settings-page property is on and the process
      // is elevated. Otherwise the code logs a warning and keeps the current initial tab.
      if (!CppLibs.GetPropertyBoolean("vSentry.DesktopConsoleShowChangeSettingsPage"))
      {
        mLog.Warn("Settings are hidden so cannot be edited");
        return;
      }

      if (!Utils.IsAdmin())
      {
        mLog.Warn("Cannot open settings because failed to relaunch as admin (is UAC disabled?)");
        return;
      }

      mInitialTab = InitialTab.kSettingsTab;
    }

    public void PrepareToShowSupportTab()
    {
      // No checks here: the support tab can be requested in any mode.
      mInitialTab = InitialTab.kSupportTab;
    }

    public void PrepareToActivate(bool addToStartMenu, bool enableCloudUpload)
    {
      // Queues an activation for DoLaunchActionsRequiringDeviceService, but only for an OEM
      // product running elevated. In every other case it logs a warning and leaves
      // mActivateClickPending false.
      if (!IsOEMProduct)
      {
        mLog.Warn("Can only activate OEM product");
        return;
      }

      if (!Utils.IsAdmin())
      {
        mLog.Warn("Cannot activate because failed to relaunch as admin (is UAC disabled?)");
        return;
      }

      mActivateClickPending = true;
      mAddToStartMenu = addToStartMenu;
      mEnableCloudUpload = enableCloudUpload;
    }

    public void PrepareToEnable()
    {
      // Queues an enable/disable click for DoLaunchActionsRequiringDeviceService; the request is
      // dropped with a warning unless the process is elevated.
      if (!Utils.IsAdmin())
      {
        mLog.Warn("Cannot enable/disable because failed to relaunch as admin (is UAC disabled?)");
        return;
      }

      mEnableClickPending = true;
    }

    public void PrepareToEditLicense()
    {
      // Queues license editing for Loaded. It is allowed only for non-OEM products running
      // elevated, which lets Loaded call LicenseEditButton_Click knowing it will not relaunch
      // again.
      if (IsOEMProduct)
      {
        mLog.Warn("License cannot be edited with OEM product");
        return;
      }

      if (!Utils.IsAdmin())
      {
        mLog.Warn("Cannot edit license because failed to relaunch as admin (is UAC disabled?)");
        return;
      }

      mEditLicensePending = true;
    }

    public void PrepareLocation(int x, int y)
    {
      // The coordinates are stored and only applied by SetWindowTitleAndPosition when the window
      // loads.
      mInitialPos = new Point(x, y);
    }

    private void MainAppWindow_Activated(object sender, EventArgs e)
    {
      // Later activations return here, so the window is brought to the front only on its first
      // activation.
      if (mWindowActivated)
      {
        return;
      }

      mWindowActivated = true;
      Utils.BringToFront(this);
    }

    private void MainAppWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // One-time setup. The title, initial tabs, icons, high contrast and controllers come first,
      // then a first tab and placement refresh, then a default Maintenance state, and only after
      // that StartFetchingState. This order means the controller's callbacks find
      // mProgressBarSmoother, mSnoozer and the settings controllers already created.
      SetWindowTitleAndPosition();
      ShowInitialTab();
      LoadUacIcons();
      // Runs before FixIconResolutions so that the image sources it replaces in high contrast also
      // go through the resolution pass.
      CheckHighContrastMode();
      FixIconResolutions();

      mProgressBarSmoother = new InitializationProgressBarSmoother(InitProgressBar, mLog);
      // mSnoozer calls OnSnoozeFinished when a button's snooze ends, which redraws the buttons.
      mSnoozer = new Snoozer(OnSnoozeFinished, mLog);

      InitSettingsControllers();

      // UpdateTabs sets tab visibility and styles and may move the default selections off tabs it
      // hides.
      UpdateTabs();
      UpdatePlacementPanel(null, null);
      UpdateUntrustedTree();

      // Called with null arguments to record the initially selected main tab, colour the tab
      // captions and tell the controller which data the visible tab needs.
      MainTab_SelectionChanged(null, null);

      // Initial default state
      ShowDefaultState(new BrUserStateUnknown(), new BrHealthStatus(BrHealth.Maintenance));

      mController.StartFetchingState();

      // If command-line was '--editLicense' from launching with UAC
      if (mEditLicensePending)
      {
        mEditLicensePending = false;
        // Runs the edit flow at once. PrepareToEditLicense set the flag only when elevated, so
        // LicenseEditButton_Click takes its admin branch instead of relaunching.
        LicenseEditButton_Click(null, null);
      }

      // Windows installer needs to know also when there is activation without rebooting so need background polling
      if (!IsProductActivated)
      {
        // Polls every 10000 ms, starting 10000 ms after load, until CheckActivation stops the
        // timer. System.Threading.Timer runs the callback on a thread-pool thread, not on the
        // window's thread.
        mActivationCheckTimer = new Timer(CheckActivation, null, 10000, 10000);
      }
    }

    private void SetWindowTitleAndPosition()
    {
      if (IsOEMProduct)
      {
          // OEM titles leave out AppVersion. Both forms append the admin indicator only when
          // elevated, otherwise an empty string.
          Title = string.Format("{0} {1}", Properties.Resources.WindowTitle, Utils.IsAdmin() ? ValneMex.Properties.Resources.AdminTitleIndicator : "");
      }
      else
      {
          String versionExtra = "";
          // versionExtra is empty here, so the non-OEM title is the window title, the version and
          // the admin indicator separated by spaces.
          Title = string.Format("{0} {1} {2} {3}", Properties.Resources.WindowTitle, AppVersion, versionExtra, Utils.IsAdmin() ? ValneMex.Properties.Resources.AdminTitleIndicator : "");
      }

      if (mInitialPos != null)
      {
        // Applied only when PrepareLocation stored a position; otherwise the window keeps its
        // default placement.
        Left = mInitialPos.Value.X;
        Top = mInitialPos.Value.Y;
      }
    }

    private void ShowInitialTab()
    {
      // Each tab control first gets a default selection, and the switch then overrides the main
      // and sub tab for a requested tab. kStatusTab has no case because the defaults already show
      // the status tab.
      MainTabStatus.IsSelected = true;
      SettingsTabManagement.IsSelected = true;
      SettingsTabOEM.IsSelected = true;
      SupportTabErrorReport.IsSelected = true;
      
      switch (mInitialTab)
      {
        case InitialTab.kSettingsTab:
          MainTabSettings.IsSelected = true;
          SettingsTabSettings.IsSelected = true;
          break;
        case InitialTab.kSupportTab:
          MainTabSupport.IsSelected = true;
          break;
      }
    }

    private void LoadUacIcons()
    {
      // One shield bitmap is shared by the four actions that need elevation.
      // SetActivateButtonState, SetEnableDisableButtonState and UpdateSettingsRestrictions decide
      // when each icon is visible.
      var bitmapSource = Utils.LoadIconBitmapSource(Utils.IconType.UacShield, Utils.IconSize.SmallIcon);
      ActivateButtonIcon.Source = bitmapSource;
      DisableButtonIcon.Source = bitmapSource;
      LicenseEditIcon.Source = bitmapSource;
      SettingsEditIcon.Source = bitmapSource;
    }

    private void CheckHighContrastMode()
    {
      // Outside high-contrast mode the XAML appearance stays unchanged.
      if (!HighContrastHelper.IsHighContrastMode())
      {
        return;
      }

      // The helper's high-contrast appearance is applied first, and the keys below then overwrite
      // it in the application-wide resources. This affects every element in the application that
      // looks these keys up.
      HighContrastHelper.SetHighContrastAppearance(Application.Current.Resources);
      Application.Current.Resources["MainTabSelectedFgColor"] = Brushes.DeepSkyBlue;
      Application.Current.Resources["MainTabNonSelectedFgColor"] = Brushes.Yellow;
      Application.Current.Resources["SubTabSelectedBgColor"] = Brushes.Black;
      Application.Current.Resources["SubTabSelectedFgColor"] = Brushes.DeepSkyBlue;
      Application.Current.Resources["SubTabNonSelectedFgColor"] = Brushes.White;
      Application.Current.Resources["SubTabDisabledFgColor"] = Brushes.White;
      Application.Current.Resources["SubTabUnselectedGradientStart"] = Colors.Black;
      Application.Current.Resources["SubTabUnselectedGradientStop"] = Colors.Black;
      Application.Current.Resources["LicenseTextColor"] = Brushes.White;
      Application.Current.Resources["LicenseEditColor"] = Brushes.Yellow;
      Application.Current.Resources["BulletBorderColor"] = Brushes.White;
      Application.Current.Resources["SecurityAlertsTableHeaderColor"] = Brushes.DimGray;
      Application.Current.Resources["SecurityAlertsTableCellColor"] = Brushes.Black;
      Application.Current.Resources["SecurityAlertsTableSelectedColor"] = Brushes.Black;
      Application.Current.Resources["SecurityAlertsTableLineColor"] = Brushes.DimGray;
      Application.Current.Resources["SecurityAlertsTableArrowColor"] = Brushes.LightGray;
      Application.Current.Resources["ProgressBarBorderColor"] = Brushes.DimGray;
      Application.Current.Resources["ProgressBarBgColor"] = Brushes.White;
      Application.Current.Resources["ProgressBarFgColor"] = Brushes.DeepSkyBlue;
      Application.Current.Resources["TextBoxColor"] = Brushes.Black;
      Application.Current.Resources["PlaceholderTextColor"] = Brushes.Gray;

      // The tab caption brushes are fields rather than resources, so they are replaced separately
      // for ShowSelectedMainTab.
      SelectedTabTextBrush = Brushes.DeepSkyBlue;
      NonSelectedTabTextBrush = Brushes.Yellow;

      // Each tab, status and logo image switches to its Dark variant. The relative URIs resolve
      // against the application's packaged resources.
      TabStatusIcon.Source = new BitmapImage(new Uri("/Images/TabStatusDark.ico", UriKind.Relative));
      TabStatusIconActive.Source = new BitmapImage(new Uri("/Images/TabStatusActiveDark.ico", UriKind.Relative));
      TabSettingsIcon.Source = new BitmapImage(new Uri("/Images/TabSettingsDark.ico", UriKind.Relative));
      TabSettingsIconActive.Source = new BitmapImage(new Uri("/Images/TabSettingsActiveDark.ico", UriKind.Relative));
      TabSecurityAlertsIcon.Source = new BitmapImage(new Uri("/Images/TabSecurityAlertsDark.ico", UriKind.Relative));
      TabSecurityAlertsIconActive.Source = new BitmapImage(new Uri("/Images/TabSecurityAlertsActiveDark.ico", UriKind.Relative));
      TabSupportIcon.Source = new BitmapImage(new Uri("/Images/TabSupportDark.ico", UriKind.Relative));
      TabSupportIconActive.Source = new BitmapImage(new Uri("/Images/TabSupportActiveDark.ico", UriKind.Relative));
      TabLiveViewIcon.Source = new BitmapImage(new Uri("/Images/TabLiveViewDark.ico", UriKind.Relative));
      TabHelpIcon.Source = new BitmapImage(new Uri("/Images/TabHelpDark.ico", UriKind.Relative));
      HealthStatusHelpIcon.Source = new BitmapImage(new Uri("/Images/HelpDark.ico", UriKind.Relative));
      LicenseIcon.Source = new BitmapImage(new Uri("/Images/LicenseDark.ico", UriKind.Relative));
      SecureIcon.Source = new BitmapImage(new Uri("/Images/SecureDark.ico", UriKind.Relative));
      SecureIcon2.Source = new BitmapImage(new Uri("/Images/SecureDark.ico", UriKind.Relative));
      ActivateLogo.Source = new BitmapImage(new Uri("/BrandedLogoDark.png", UriKind.Relative));
      OEMLogo.Source = new BitmapImage(new Uri("/BrandedLogoDark.png", UriKind.Relative));
      BrandedIconWithName.Source = new BitmapImage(new Uri("/BrandedIconWithNameDark.ico", UriKind.Relative));
    }
    
    private void FixIconResolutions()
    {
      // Passes each tab, status, result and branding image through FixImageResolution, including
      // the images CheckHighContrastMode just replaced.
      Bralara.Utils.FixImageResolution(TabStatusIcon);
      Bralara.Utils.FixImageResolution(TabStatusIconActive);
      Bralara.Utils.FixImageResolution(TabSettingsIcon);
      Bralara.Utils.FixImageResolution(TabSettingsIconActive);
      Bralara.Utils.FixImageResolution(TabSecurityAlertsIcon);
      Bralara.Utils.FixImageResolution(TabSecurityAlertsIconActive);
      Bralara.Utils.FixImageResolution(TabSupportIcon);
      Bralara.Utils.FixImageResolution(TabSupportIconActive);
      Bralara.Utils.FixImageResolution(TabLiveViewIcon);
      Bralara.Utils.FixImageResolution(TabHelpIcon);
      Bralara.Utils.FixImageResolution(HealthAttentionIcon);
      Bralara.Utils.FixImageResolution(HealthDisabledIcon);
      Bralara.Utils.FixImageResolution(HealthErrorIcon);
      Bralara.Utils.FixImageResolution(HealthNotRunningIcon);
      Bralara.Utils.FixImageResolution(HealthReinitializingIcon);
      Bralara.Utils.FixImageResolution(HealthRunningIcon);
      Bralara.Utils.FixImageResolution(HealthUnknownIcon);
      Bralara.Utils.FixImageResolution(SecurityErrorIcon);
      Bralara.Utils.FixImageResolution(SecurityRunningIcon);
      Bralara.Utils.FixImageResolution(SecurityUnknownIcon);
      Bralara.Utils.FixImageResolution(InitializationErrorIcon);
      Bralara.Utils.FixImageResolution(InitializationRunningIcon);
      Bralara.Utils.FixImageResolution(InitializationUnknownIcon);
      Bralara.Utils.FixImageResolution(PolicyErrorIcon);
      Bralara.Utils.FixImageResolution(PolicyRunningIcon);
      Bralara.Utils.FixImageResolution(PolicyUnknownIcon);
      Bralara.Utils.FixImageResolution(SecureIcon);
      Bralara.Utils.FixImageResolution(SecureIcon2);
      Bralara.Utils.FixImageResolution(HealthStatusHelpIcon);
      Bralara.Utils.FixImageResolution(LicenseIcon);
      Bralara.Utils.FixImageResolution(BrandedIconWithName);
      Bralara.Utils.FixImageResolution(CompanyIcon);
      Bralara.Utils.FixImageResolution(ErrorReportSuccessIcon);
      Bralara.Utils.FixImageResolution(ErrorReportFailIcon);
      Bralara.Utils.FixImageResolution(ClearLogsSuccessIcon);
      Bralara.Utils.FixImageResolution(ClearLogsFailIcon);
      Bralara.Utils.FixImageResolution(UpdatePolicySuccessIcon);
      Bralara.Utils.FixImageResolution(UpdatePolicyFailIcon);
    }

    private void InitSettingsControllers()
    {
      // Browser features within vSentry
      mFeatureControllers = new List<FeatureController>()
      {
        new FeatureController(FeaturesBrowserIE, BrowserIEWarning, "Browser.IE"),
        new IntegerFeatureController(FeaturesBrowserChrome, BrowserChromeWarning, "Browser.Chrome", 0, -1, 1),
        new IntegerFeatureController(FeaturesBrowserFirefox, BrowserFirefoxWarning, "Browser.Firefox", 0, -1, 1),
        new FeatureController(FeaturesUntrustedEnable, UntrustedEnableWarning, "Untrusted.Enabled"),
        new IntegerFeatureController(FeaturesAttachments, AttachmentsWarning, "Untrusted.OutlookAttachmentTrustLevel", 10, 0, null),
        new BitfieldFeatureController(FeaturesFilesUSB, null, "Untrusted.FileSystems", 1),
        new BitfieldFeatureController(FeaturesFilesNetworkShare, null, "Untrusted.FileSystems", 2),
        new IntegerFeaturesController(FeaturesOfficeWord, OfficeWordWarning, "MimeHandler.Winword.InstalledOnHost", 0, -1, 1, "MimeHandler.Winword.EscapeOut", 2, 7),
        new IntegerFeaturesController(FeaturesOfficePowerpnt, OfficePowerpntWarning, "MimeHandler.Powerpnt.InstalledOnHost", 0, -1, 1, "MimeHandler.Powerpnt.EscapeOut", 2, 7),
        new IntegerFeaturesController(FeaturesOfficeExcel, OfficeExcelWarning, "MimeHandler.Excel.InstalledOnHost", 0, -1, 1, "MimeHandler.Excel.EscapeOut", 2, 7),
        new MimeHandlerController(FeaturesAcrobat, AcrobatWarning, "MimeHandler.Acrobat.EscapeOut"),
        new MimeHandlerController(FeaturesImages, ImagesWarning, "MimeHandler.Photoviewer.EscapeOut"),
        new MimeHandlerController(FeaturesVideos, VideosWarning, "MimeHandler.Wmplayer.EscapeOut"),
        new MimeHandlerController(FeaturesArchives, ArchivesWarning, "MimeHandler.Zip.EscapeOut"),
        new MimeHandlerController(FeaturesExecutable, ExecutableWarning, "MimeHandler.Executable.EscapeOut"),
        new MimeHandlerController(FeaturesOtherTypes, OtherTypesWarning, "MimeHandler.Other.EscapeOut")
      };
      
      // Other settings
      mSettingsControllers = new List<IUIController>();

      // Settings/Intranet
      Button[] buttons = new[] { TableIntranetAdd, TableIntranetEdit, TableIntranetRemove };
      // The description parameters are, in order: the add label, the description, the edit label,
      // the description again, and an example domain. The trusted and cloud lists below use the
      // same layout.
      var intranetDescParams = new string[] { Properties.Resources.IntranetTable_AddLabel, Properties.Resources.IntranetTable_Desc, Properties.Resources.IntranetTable_EditLabel, Properties.Resources.IntranetTable_Desc, ValneMex.Properties.Resources.ExampleDomain };
      // Each site list gets its own add, edit and remove buttons, a new
      // SiteNameAndNetblockValidator for its entries and the property name it edits.
      mSettingsControllers.Add(new StringListController(IntranetList, buttons, "Browser.IntranetSites", new SiteNameAndNetblockValidator(), intranetDescParams));
      
      // Settings/Trusted
      buttons = new[] { TableTrustedAdd, TableTrustedEdit, TableTrustedRemove };
      var trustedDescParams = new string[] { Properties.Resources.TrustedTable_AddLabel, Properties.Resources.TrustedTable_Desc, Properties.Resources.TrustedTable_EditLabel, Properties.Resources.TrustedTable_Desc, ValneMex.Properties.Resources.ExampleDomain };
      mSettingsControllers.Add(new StringListController(TrustedList, buttons, "Browser.TrustedSites", new SiteNameAndNetblockValidator(), trustedDescParams));
      
      // Settings/CloudSaaS
      buttons = new[] { TableCloudSaaSAdd, TableCloudSaaSEdit, TableCloudSaaSRemove };
      var cloudSaaSDescParams = new string[] { Properties.Resources.CloudSaaSTable_AddLabel, Properties.Resources.CloudSaaSTable_Desc, Properties.Resources.CloudSaaSTable_EditLabel, Properties.Resources.CloudSaaSTable_Desc, ValneMex.Properties.Resources.ExampleDomain };
      mSettingsControllers.Add(new StringListController(CloudSaaSList, buttons, "Browser.CloudSaaSSites", new SiteNameAndNetblockValidator(), cloudSaaSDescParams));
      
      // Settings/Placement
      mSettingsControllers.Add(new SliderController(PlacementSlider, "Browser.LinkedTabPlacementMode"));
      
      // Settings/Trusted
      mSettingsControllers.Add(new CheckBoxController(TrustIntranetSites, "Browser.TrustIntranetSites"));
      // Each checkbox controller ties one checkbox to one configuration property; RefreshSettings
      // reloads them all together.
      mSettingsControllers.Add(new CheckBoxController(TrustIESites, "Browser.TrustSitesInIETrustedZone"));
      
      // Settings/Advanced
      mSettingsControllers.Add(new CheckBoxController(TreatIEIntranetZoneAsIntranet, "Browser.TreatIEIntranetZoneAsIntranet"));
      mSettingsControllers.Add(new CheckBoxController(EnableCookies, "Browser.EnableCookies"));
      mSettingsControllers.Add(new CheckBoxController(OEMAddToStartMenu, "UserInteraction.AllowSecureBrowserInStartMenu"));
      // AdvancedConfigurationCheckbox is the only controller in this list built without a property
      // name.
      mSettingsControllers.Add(new AdvancedConfigurationCheckbox(OEMEnableAdvanced));
      // OEMEnableCloudUpload uses the same CloudUploadEnabled property that
      // ActivateEnableCloudUpload is set from below.
      mSettingsControllers.Add(new CheckBoxController(OEMEnableCloudUpload, "CloudUploadEnabled"));

      var rbs = new[] { WebCookieOptionsButton0, WebCookieOptionsButton1, WebCookieOptionsButton2 };
      // The three radio buttons share the single property Browser.CookiesNonTLDAccessMode.
      mSettingsControllers.Add(new RadioButtonController(rbs, "Browser.CookiesNonTLDAccessMode"));
      
      // Kept out of mSettingsControllers, so RefreshSettings skips it and only RefreshLogLevel
      // reloads it, on non-OEM visits to the support tab.
      mLogLevel = new LogLevelComboBoxController(LogLevel, "LogLevel");

      // The activation panel's checkboxes start from the current property values, and
      // ActivateButton_Click reads them back when the user activates.
      ActivateAddToStartMenu.IsChecked = CppLibs.GetPropertyBoolean("UserInteraction.AllowSecureBrowserInStartMenu");
      ActivateEnableCloudUpload.IsChecked = CppLibs.GetPropertyBoolean("CloudUploadEnabled");
    }

    public bool RelaunchAsAdmin(string arg)
    {
      // Passes the window's Left and Top, truncated to int, with the argument, and returns
      // App.RelaunchAsAdmin's result.
      return App.RelaunchAsAdmin(arg, (int)Left, (int)Top);
    }

    public void DoLaunchActionsRequiringDeviceService()
    {
      // Runs the action queued by PrepareToActivate or PrepareToEnable. If both were set,
      // activation runs and the enable flag stays set for a later call. Activation also refreshes
      // settings, because it can change the start-menu and cloud-upload properties.
      mThreads.InvokeOnUIThread(() =>
      {
        if (mActivateClickPending)
        {
          // The flag is cleared before the click, so SetActivateButtonState's
          // !mActivateClickPending check allows the button again on the next redraw (snoozes
          // permitting).
          mActivateClickPending = false;
          DoActivateButtonClick(mAddToStartMenu, mEnableCloudUpload);
          ReShowState();
          RefreshSettings();
        }
        else if (mEnableClickPending)
        {
          // DisableButton_Click uses mCurrentUserState, so a state should already be stored when
          // this runs.
          mEnableClickPending = false;
          DisableButton_Click(null, null);
          ReShowState();
        }
      });
    }

    public void CheckActivation(object o)
    {
      // Timer callback: nothing happens until Utils reports activation. After that the UI is
      // updated and the timer is stopped by setting both due time and period to Timeout.Infinite;
      // the null guard covers calls made without a timer.
      if (Utils.IsProductActivated())
      {
        UpdateActivatedState();
        if (mActivationCheckTimer != null)
        {
          mActivationCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
      }
    }

    private void UpdateActivatedState()
    {
      // Counts the product as activated when either the controller says so or activation has been
      // requested. PropertyChanged is raised by hand because IsProductActivated does not raise it
      // itself.
      IsProductActivated = mController.IsProductActivated() || mExpectProductActivation;
      var d = PropertyChanged;
      if (d != null)
      {
        d(this, new PropertyChangedEventArgs("IsProductActivated"));
      }
    }

    private void OnSnoozeFinished(Control c)
    {
      // Snoozer callback. The redraw goes through InvokeOnUIThread and drops the finished snooze
      // from each button's enabled state.
      mThreads.InvokeOnUIThread(() =>
      {
        mLog.Debug("ReShowState finishing snooze");
        ReShowState();
      });
    }

    private void CheckUnsavedFeatureChanges()
    {
      // Selection events can arrive while some named controls are still null, so the check stops
      // until all four exist.
      if (MainTabs == null || ManagementSettingsTabs == null || SettingsTabs == null || FeaturesSave == null)
      {
        return;
      }

      // Changed from Features tab to something else with unsaved edits
      if (FeaturesSave.IsEnabled
        && mCurrentMainTab == MainTabSettings
        && mCurrentManagementSettingsTab == SettingsTabSettings
        && mCurrentSettingsTab == SettingsTabFeatures
        && (MainTabs.SelectedItem != MainTabSettings || ManagementSettingsTabs.SelectedItem != SettingsTabSettings || SettingsTabs.SelectedItem != SettingsTabFeatures))
      {
        // Yes saves through SaveFeatures. No reverts every feature controller. Either way, no
        // unsaved edits carry over to the new tab.
        if (ShowMessageBox(Properties.Resources.FeaturesSaveUnsaved, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
        {
          mLog.Debug("Saving unsaved feature changes");
          SaveFeatures();
        }
        else
        {
          mLog.Debug("Reverting unsaved feature changes");
          RevertUnsavedFeatures();
        }
      }
    }

    private void ShowSelectedMainTab()
    {
      if (MainTabs == null)
      {
        return;
      }

      // Works from mCurrentMainTab, not SelectedItem, so the caller must record the new tab first,
      // as MainTab_SelectionChanged does.
      bool showingStatus = mCurrentMainTab == MainTabStatus;
      bool showingSettings = mCurrentMainTab == MainTabSettings;
      bool showingSecurity = mCurrentMainTab == MainTabSecurity;
      bool showingSupport = mCurrentMainTab == MainTabSupport;

      StatusText.Foreground = showingStatus ? SelectedTabTextBrush : NonSelectedTabTextBrush;
      SettingsText.Foreground = showingSettings ? SelectedTabTextBrush : NonSelectedTabTextBrush;
      SecurityAlertsText.Foreground = showingSecurity ? SelectedTabTextBrush : NonSelectedTabTextBrush;
      SupportText.Foreground = showingSupport ? SelectedTabTextBrush : NonSelectedTabTextBrush;

      // The selected-tab visibilities drive both the highlight rectangle and the active icon, and
      // their negations drive the plain icons. This way each tab shows exactly one of its two
      // icons.
      Visibility selectedVis = Helpers.BoolToVisiblityHidden(showingStatus);
      Visibility settingsVis = Helpers.BoolToVisiblityHidden(showingSettings);
      Visibility securityVis = Helpers.BoolToVisiblityHidden(showingSecurity);
      Visibility supportVis = Helpers.BoolToVisiblityHidden(showingSupport);

      StatusRect.Visibility = selectedVis;
      SettingsRect.Visibility = settingsVis;
      SecurityAlertsRect.Visibility = securityVis;
      SupportRect.Visibility = supportVis;

      Visibility unselectedVis = Helpers.BoolToVisiblityHidden(!showingStatus);
      Visibility notSettingsVis = Helpers.BoolToVisiblityHidden(!showingSettings);
      Visibility notSecurityVis = Helpers.BoolToVisiblityHidden(!showingSecurity);
      Visibility notSupportVis = Helpers.BoolToVisiblityHidden(!showingSupport);

      TabStatusIcon.Visibility = unselectedVis;
      TabStatusIconActive.Visibility = selectedVis;
      TabSettingsIcon.Visibility = notSettingsVis;
      TabSettingsIconActive.Visibility = settingsVis;
      TabSecurityAlertsIcon.Visibility = notSecurityVis;
      TabSecurityAlertsIconActive.Visibility = securityVis;
      TabSupportIcon.Visibility = notSupportVis;
      TabSupportIconActive.Visibility = supportVis;
    }

    private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The unsaved-features check and the result resets below must run while mCurrentMainTab
      // still names the previous tab. Only after that is the new tab recorded and drawn.
      CheckUnsavedFeatureChanges();

      if (MainTabs == null)
      {
        return;
      }

      // Leaving Settings clears a finished policy-update result but keeps one that is still
      // running.
      if (mCurrentMainTab == MainTabSettings && mUpdatePolicyState != ProcessState.InProgress)
      {
        mUpdatePolicyState = ProcessState.None;
        UpdateManagementButtons();
      }

      // Leaving Support clears finished error-report and clear-logs results; anything still in
      // progress keeps its state and message.
      if (mCurrentMainTab == MainTabSupport)
      {
        if (mErrorReportState != ProcessState.InProgress)
        {
          mErrorReportState = ProcessState.None;
        }

        if (mClearLogsState != ProcessState.InProgress)
        {
          mClearLogsState = ProcessState.None;
        }

        UpdateSupportButtons();
      }
      
      mCurrentMainTab = MainTabs.SelectedItem;
      // With no selected tab there is nothing to draw or request.
      if (mCurrentMainTab == null)
      {
        return;
      }

      ShowSelectedMainTab();
      
      // Document counters are requested on every tab. The other groups depend on the tab and, for
      // Settings, on the sub-tab recorded by ManagementSettingsTab_SelectionChanged. For example,
      // Status on a non-OEM product requests DocCounters, License and Policy.
      List<ControlUpdate> controlsToUpdate = new List<ControlUpdate>() { ControlUpdate.DocCounters };
      if (mCurrentMainTab == MainTabStatus)
      {
        if (!IsOEMProduct)
        {
          controlsToUpdate.Add(ControlUpdate.License);
          controlsToUpdate.Add(ControlUpdate.Policy);
        }
      }
      else if (mCurrentMainTab == MainTabSettings)
      {
        if (mCurrentManagementSettingsTab == SettingsTabManagement)
        {
          controlsToUpdate.Add(ControlUpdate.Policy);
        }
        else if (mCurrentManagementSettingsTab == SettingsTabSettings)
        {
          controlsToUpdate.Add(ControlUpdate.Settings);
        }
      }
      else if (mCurrentMainTab == MainTabSecurity)
      {
        if (!mLavaTableLoaded)
        {
          // The table binds to the controller's list only once. Later changes appear through
          // RefreshSecurityTable, and the first view is sorted by time stamp in descending order.
          SecurityTable.ItemsSource = mController.SecurityTableList;
          Sort(Properties.Resources.SecurityTimeStamp, false);
          mLavaTableLoaded = true;
        }

        controlsToUpdate.Add(ControlUpdate.Security);
      }
      else if (mCurrentMainTab == MainTabSupport)
      {
        controlsToUpdate.Add(ControlUpdate.Support);
        if (!IsOEMProduct)
        {
          // The non-OEM support tab shows the log-level selector, so its value is reloaded on
          // every visit.
          RefreshLogLevel();
        }
      }

      // Tells the controller which groups of controls to keep updated for the tab now showing.
      mController.SetUpdating(controlsToUpdate.ToArray());
    }

    private void ManagementSettingsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      CheckUnsavedFeatureChanges();

      if (ManagementSettingsTabs != null)
      {
        // Only records the sub-tab. MainTab_SelectionChanged, UpdateTabs and
        // CheckUnsavedFeatureChanges read it later.
        mCurrentManagementSettingsTab = ManagementSettingsTabs.SelectedItem;
      }
    }

    private void SettingsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      CheckUnsavedFeatureChanges();

      if (SettingsTabs != null)
      {
        // The recorded sub-tab tells CheckUnsavedFeatureChanges whether the user is leaving
        // Features, and tells UpdateTabs which hidden tab to move away from.
        mCurrentSettingsTab = SettingsTabs.SelectedItem;
      }
    }

    private void UpdatePlacementPanel(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      // Also the slider's value-changed handler, and Loaded calls it with nulls. Both labels must
      // exist before the slider can be read.
      if (PlacementRuleType == null || PlacementRuleDesc == null)
      {
        return;
      }
      
      // The slider value is truncated to int: a value of 1.6 becomes 1, which is Restricted. A
      // value outside 0 to 2 only logs an error and leaves the previous texts.
      PlacementSetting placementMode = (PlacementSetting)(int)PlacementSlider.Value;
      switch (placementMode)
      {
        case PlacementSetting.Strict:
          PlacementRuleType.Content = Properties.Resources.PlacementTable_Strict_Title;
          PlacementRuleDesc.Text = Properties.Resources.PlacementTable_Strict_Desc;
          break;
        case PlacementSetting.Restricted:
          PlacementRuleType.Content = Properties.Resources.PlacementTable_Restricted_Title;
          PlacementRuleDesc.Text = Properties.Resources.PlacementTable_Restricted_Desc;
          break;
        case PlacementSetting.Unrestricted:
          PlacementRuleType.Content = Properties.Resources.PlacementTable_Unrestricted_Title;
          PlacementRuleDesc.Text = Properties.Resources.PlacementTable_Unrestricted_Desc;
          break;
        default:
          mLog.Error("Unexpected placement slider value: " + placementMode);
          break;
      }
    }

    private void UpdateUntrustedTree()
    {         
      // The options tree is always visible. It is expanded only when the untrusted checkbox is
      // checked, and a null (indeterminate) IsChecked counts as unchecked.
      bool showUntrustedTree = true;
      FeaturesUntrustedOptions.Visibility = Helpers.BoolToVisiblity(showUntrustedTree);
      FeaturesUntrustedOptions.IsExpanded = FeaturesUntrustedEnable.IsChecked != null && FeaturesUntrustedEnable.IsChecked.Value;
    }

    private void MainAppWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      mLog.Debug("MainWindow closing");

      // Just warn if user tries to close the Features tab without having saved with Apply/Save button
      bool inEditMode = SettingsTabFeatures.Visibility == Visibility.Visible;
      if (FeaturesSave.IsEnabled && inEditMode && Utils.IsAdmin())
      {
        // Selects the Features tab before asking, so the unsaved edits are on screen. No cancels
        // the close, and Yes lets the close go ahead without calling SaveFeatures.
        SettingsTabFeatures.IsSelected = true;
        if (ShowMessageBox(Properties.Resources.FeaturesExitUnsaved, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
        {
          mLog.Debug("MainWindow closing cancelled");
          e.Cancel = true;
        }
      }

      // The controller stops fetching only when the close is going ahead.
      if (!e.Cancel)
      {
        mController.FinishFetchingState();
      }
    }

    private void ShowProtectionStatus(BrUserState state, BrHealthStatus health)
    {
      // Protected and detect-only modes look the same; the disabled mode uses the disabled brush,
      // and every other value shows Unknown.
      switch (state.ProtectionModeCombined)
      {
        case ProtectionMode.ProtectedMode:
          ProtectionStatus.Content = ValneMex.Properties.Resources.ProtectionProtected;
          ProtectionBullet.Fill = ProtectionBrushProtected;
          break;
        case ProtectionMode.DetectOnlyMode:
          ProtectionStatus.Content = ValneMex.Properties.Resources.ProtectionProtected;
          ProtectionBullet.Fill = ProtectionBrushProtected;
          break;
        case ProtectionMode.UnProtectedModeDisabled:
          ProtectionStatus.Content = ValneMex.Properties.Resources.ProtectionNotProtected;
          ProtectionBullet.Fill = ProtectionBrushDisabled;
          break;
        default:
          ProtectionStatus.Content = ValneMex.Properties.Resources.Unknown;
          ProtectionBullet.Fill = ProtectionBrushUnknown;
          break;
      }
    }

    private void ShowHealthStatus(BrUserState state, BrHealthStatus health)
    {
      BrUserStateRunning brUserStateRunning = state as BrUserStateRunning;
      BrUserStateBackgroundTemplating brUserStateProceedingWithoutTemplate = state as BrUserStateBackgroundTemplating;

      // The icon that matches the health value is shown and the other six are hidden. The text
      // comes from health.ShortDisplayString.
      var bhs = health.Health;
      HealthAttentionIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Warnings);
      HealthDisabledIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Disabled);
      HealthErrorIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Error);
      HealthNotRunningIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Maintenance);
      HealthReinitializingIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.MaintenanceRunning);
      HealthRunningIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Functional);
      HealthUnknownIcon.Visibility = Helpers.BoolToVisiblityHidden(bhs == BrHealth.Unknown);

      HealthStatus.Text = health.ShortDisplayString;
      string timerString = "";
      // The running-since text is shown only when the ShowStartTimer property is on and the state
      // is running or background templating. Otherwise the text is empty and the row height
      // collapses to zero.
      if (CppLibs.GetPropertyBoolean("UserInteraction.ShowStartTimer"))
      {
        if (brUserStateRunning != null)
        {
          timerString = brUserStateRunning.RunningSinceString;
        }
        else if (brUserStateProceedingWithoutTemplate != null)
        {
          timerString = brUserStateProceedingWithoutTemplate.RunningSinceString;
        }
      }

      HealthStarted.Content = timerString;
      HealthStartedRow.Height = timerString != "" ? System.Windows.GridLength.Auto : new GridLength(0);

      string detailString = state.CurrentDetailString;
      string helpTopic = state.CurrentHelpTopic;
      // The detail message is chosen in priority order: a pending upgrade, then missing license,
      // then a recognised warning reason, and otherwise the state's own detail and help topic.
      if (!Utils.IsThisVersionCurrent())
      {
        detailString = ValneMex.Properties.Resources.UpgradeAwaitingReboot;
        helpTopic = "MessageUpgradeAwaitingReboot";
      }
      else if (health.IsDisabledUnlicensed)
      {
        detailString = Properties.Resources.LicenseRequired;
        helpTopic = "MessageLicenseRequired";
      }
      else if (health.Health == BrHealth.Warnings)
      {
        switch (health.WarningReason)
        {
          case BrHealthWarningReason.InitFailed:
            // An init failure is worded as cancelled if the last template was cancelled, as
            // unsuccessful if the user was already initialized, and as failed otherwise.
            if (state.LastTemplateCancelled())
            {
              detailString = ValneMex.Properties.Resources.LastInitCancelled;
              helpTopic = "MessageLastInitCancelled";
            }
            else if (state.CurrentUserInitialized)
            {
              detailString = ValneMex.Properties.Resources.LastInitUnsuccessful;
              helpTopic = "MessageLastInitUnsuccessful";
            }
            else
            {
              detailString = ValneMex.Properties.Resources.LastInitFailed;
              helpTopic = "MessageLastInitFailed";
            }
            break;
          case BrHealthWarningReason.InitBlocked:
            detailString = ValneMex.Properties.Resources.LastInitBlocked;
            helpTopic = "MessageLastInitBlocked";
            break;
          case BrHealthWarningReason.PolicyApplyFailed:
            detailString = ValneMex.Properties.Resources.PolicyLastApplyFailed;
            helpTopic = "MessagePolicyApplyFailed";
            break;
          case BrHealthWarningReason.UpgradeAwaitingReboot:
            // Use the same message as we do if failed to update vSentry after upgrade
            detailString = ValneMex.Properties.Resources.UpgradeAwaitingReboot;
            helpTopic = "MessageUpgradeAwaitingReboot";
            break;
        }
      }

      HealthStatusDetail.Text = detailString;
      mHealthHelpTopic = helpTopic;
      // The help button appears only for OEM products, and only when there is a detail message to
      // explain.
      HealthStatusHelpButton.Visibility = Helpers.BoolToVisiblity(IsOEMProduct && detailString != "");
    }

    private void ShowInitializationStatus(BrUserState state, BrHealthStatus health)
    {
      BrUserStateRunning brUserStateRunning = state as BrUserStateRunning;
      BrUserStateTemplating brUserStateTemplating = state as BrUserStateTemplating;
      // Paused templating counts as inactive, so it keeps the normal status text and can show a
      // failure detail.
      bool isActiveTemplating = brUserStateTemplating != null && !brUserStateTemplating.IsPaused;

      // The three template-state icons match NoTemplate, UsableTemplate and Unknown; any other
      // template state shows none of them.
      InitializationErrorIcon.Visibility = Helpers.BoolToVisiblityHidden(state.CurrentUserTemplateState == UserTemplateState.NoTemplate);
      InitializationRunningIcon.Visibility = Helpers.BoolToVisiblityHidden(state.CurrentUserTemplateState == UserTemplateState.UsableTemplate);
      InitializationUnknownIcon.Visibility = Helpers.BoolToVisiblityHidden(state.CurrentUserTemplateState == UserTemplateState.Unknown);
      
      string statusString = state.InitializedString;
      if (isActiveTemplating)
      {
        statusString = brUserStateTemplating.ProgressDescription;
      }

      InitStatus.Text = statusString;

      // Only a running state has an initialized-at time; for any other state the row collapses to
      // zero height.
      string timerString = "";
      if (brUserStateRunning != null)
      {
        timerString = brUserStateRunning.InitializedAtString;
      }
      InitStarted.Content = timerString;
      InitializationStartedRow.Height = timerString != "" ? System.Windows.GridLength.Auto : new GridLength(0);

      BrTemplateActionStatus failedTemplate = state.GetFailedTemplate();
      // The failure detail row shows only when templating is not active and the state reports a
      // failed template.
      if (isActiveTemplating || failedTemplate == null)
      {
        InitializationDetailRow.Height = new GridLength(0);
        return;
      }

      InitializationDetailRow.Height = System.Windows.GridLength.Auto;
      bool cancelled = failedTemplate.Cancelled;
      string detailFormat;
      if (state.CurrentUserInitialized)
      {
        // Four formats: re-initialisation or first initialisation, each cancelled or failed. The
        // chosen format gets the start time as {0} and the error text as {1}.
        detailFormat = cancelled ? Properties.Resources.ReinitCancelledDateAndError_Fmt : Properties.Resources.ReinitFailedDateAndError_Fmt;
      }
      else
      {
        detailFormat = cancelled ? Properties.Resources.InitCancelledDateAndError_Fmt : Properties.Resources.InitFailedDateAndError_Fmt;
      }

      // A session with the developer key gets the error string meant for developers.
      string errorString = mController.IsDeveloperKeyActive ? failedTemplate.ErrorStringDev : failedTemplate.ErrorString;
      string startTimeString = Helpers.DateTimeUserString(failedTemplate.StartTime);
      InitializationDetail.Text = string.Format(detailFormat, startTimeString, errorString);
    }

    private void SetActivateButtonState(DesktopConsoleControls controls, Button button, Image image)
    {
      // The activate button is disabled while an activation is queued or its snooze is running.
      // Its shield icon shows whenever the process is not elevated.
      button.IsEnabled = !mActivateClickPending && !mSnoozer.Snoozing(button);
      image.Visibility = Helpers.BoolToVisiblity(!Utils.IsAdmin());
    }

    private void SetEnableDisableButtonState(DesktopConsoleControls controls, BrUserState state, Button button, TextBlock text, Image image)
    {
      // The label follows the state: Enable when protection is disabled, Disable otherwise.
      text.Text = state.IsDisabled ? ValneMex.Properties.Resources.Enable : ValneMex.Properties.Resources.Disable;
      // An integer property is cast to EnableDisableMode. None hides the button entirely, and
      // Admins can add the shield icon.
      EnableDisableMode mode = (EnableDisableMode)CppLibs.GetPropertyInteger("vSentry.AllowDisableFromConsole");
      button.Visibility = Helpers.BoolToVisiblity(mode != EnableDisableMode.None);
      button.IsEnabled = !mEnableClickPending && !mSnoozer.Snoozing(button) && controls.DisableButtonIsEnabled;

      // The shield shows only when the controls enable the button, the mode is Admins and the
      // process is not elevated.
      bool showUac = controls.DisableButtonIsEnabled && (mode == EnableDisableMode.Admins) && !Utils.IsAdmin();
      image.Visibility = Helpers.BoolToVisiblity(showUac);
    }

    private void ShowStateInternal(DesktopConsoleControls controls, BrUserState state, BrHealthStatus health)
    {
      // Draws one state: first the three status sections, then each button's text and enabled
      // flag, then the progress bar and the support and management panels. A snoozed button stays
      // disabled whatever the controls say.
      mThreads.DebugAssert_UIThread();
      ShowProtectionStatus(state, health);
      ShowHealthStatus(state, health);
      ShowInitializationStatus(state, health);

      InitializeButton.Content = controls.InitButtonContent;
      // The init buttons are also disabled while state.IsHidingTemporaryState is set.
      InitializeButton.IsEnabled = !mSnoozer.Snoozing(InitializeButton) && controls.InitButtonIsEnabled && !state.IsHidingTemporaryState;

      InitializeButtonOEM.Content = controls.InitButtonContentOEM;
      InitializeButtonOEM.IsEnabled = !mSnoozer.Snoozing(InitializeButtonOEM) && controls.InitButtonIsEnabledOEM && !state.IsHidingTemporaryState;

      RestartButton.Content = controls.RestartButtonContent;
      RestartButton.IsEnabled = !mSnoozer.Snoozing(RestartButton) && controls.RestartButtonIsEnabled;

      bool showRestart = CppLibs.GetPropertyBoolean("UserInteraction.ShowRestartButton");
      RestartButton.Visibility = Helpers.BoolToVisiblity(showRestart);

      SetActivateButtonState(controls, ActivateButton, ActivateButtonIcon);
      SetEnableDisableButtonState(controls, state, DisableButton, DisableButtonText, DisableButtonIcon);

      InitProgressBar.Visibility = controls.ProgressBarVisibility;
      if (controls.ProgressBarVisibility != Visibility.Visible)
      {
        // Stopping the smoother whenever the bar is hidden means a later templating pass drives it
        // from a fresh Start or Update call.
        mProgressBarSmoother.Stop();
      }
      
      UpdateManagementButtons();
      UpdateSupportButtons();
    }

    private void ReShowState()
    {
      // Re-show most recent state with most recent controls (incorporating changes like snoozing or time started)
      if (mCurrentUserState == null || mCurrentControls == null || mHealthStatus == null)
      {
        mLog.Debug("ReShowState with null states");
        return;
      }

      mLog.Verbose("ReShowState");
      ShowStateInternal(mCurrentControls, mCurrentUserState, mHealthStatus);
    }

    private void ShowNewState(DesktopConsoleControls controls, BrUserState state, BrHealthStatus health)
    {
      mThreads.DebugAssert_UIThread();
      // A change of DeviceState clears every button snooze, so buttons clicked for the old state
      // become usable for the new one straight away.
      if (mCurrentUserState != null && mCurrentUserState.DeviceState != state.DeviceState)
      {
        CancelButtonsSnoozes();
      }
      
      // Remember last state for use when re-showing state
      mCurrentControls = controls;
      mCurrentUserState = state;
      mHealthStatus = health;
      
      ShowStateInternal(controls, state, health);
    }

    private void ShowDefaultState(BrUserState state, BrHealthStatus health)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // The default controls show Initialize, keep both init buttons and the disable button off,
        // keep restart on, and collapse the progress bar.
        DesktopConsoleControls controls = new DesktopConsoleControls();
        ShowNewState(controls, state, health);
      });
    }

    public void ShowUserStateBlockedPermanent(BrUserStateBlockedPermanent state, BrHealthStatus health)
    {
      // Permanent blocking allows init only when the controller can template and no reboot is
      // needed, and disables restart when a reboot is needed. The disable button keeps its default
      // of off.
      var controls = new DesktopConsoleControls() {
        InitButtonIsEnabled = mController.CanTemplate && !state.NeedsReboot,
        InitButtonIsEnabledOEM = mController.CanTemplate && !state.NeedsReboot,
        RestartButtonIsEnabled = !state.NeedsReboot
      };
      mThreads.InvokeOnUIThread(() =>
      {
        ShowNewState(controls, state, health);
      });
    }

    public void ShowUserStateBlockedTransient(BrUserStateBlockedTransient state, BrHealthStatus health)
    {
      // Transient blocking has the same init and restart rules as permanent blocking, but it also
      // enables the disable button unless the product is disabled for lack of a license.
      var controls = new DesktopConsoleControls()
      {
        InitButtonIsEnabled = mController.CanTemplate && !state.NeedsReboot,
        InitButtonIsEnabledOEM = mController.CanTemplate && !state.NeedsReboot,
        RestartButtonIsEnabled = !state.NeedsReboot,
        DisableButtonIsEnabled = !health.IsDisabledUnlicensed
      };
      mThreads.InvokeOnUIThread(() =>
      {
        ShowNewState(controls, state, health);
      });
    }

    private void ShowTemplatingState(BrUserStateTemplating state, BrHealthStatus health)
    {
      // While templating, the standard init button turns into Cancel and stays enabled unless
      // cancelling is already under way. The OEM button shows the Initializing text and stays
      // disabled.
      var controls = new DesktopConsoleControls()
      {
        InitButtonContent = ValneMex.Properties.Resources.Cancel,
        InitButtonContentOEM = ValneMex.Properties.Resources.InitButton_Initializing,
        InitButtonIsEnabled = mController.CanTemplate && !state.IsCancelling,
        InitButtonIsEnabledOEM = false,
        DisableButtonIsEnabled = !health.IsDisabledUnlicensed
      };

      // The progress bar is shown only while the current user's template is the one in progress.
      if (state.CurrentUserInProgress)
      {
        controls.ProgressBarVisibility = Visibility.Visible;
      }
      mThreads.InvokeOnUIThread(() =>
      {
        // Full progress bar reset if starting a new init or if the device just changed from another state to templating
        // so that the progress bar tracks the right amount and there isn't a jitter when adjusting down for the new progress amount
        if (state.CurrentUserInProgress)
        {
          // Reads mCurrentUserState, the state shown before, before ShowNewState replaces it. The
          // smoother restarts when the device state changed or the paused flag flipped; otherwise
          // it gets the new progress.
          if ((state.DeviceState != mCurrentUserState.DeviceState) || 
              ((mCurrentUserState is BrUserStateTemplating) && (state.IsPaused != ((BrUserStateTemplating)mCurrentUserState).IsPaused)))
          {
            mProgressBarSmoother.Stop();
            mProgressBarSmoother.Start(state);
          }
          else
          {
            mProgressBarSmoother.Update(state);
          }
        }
        
        ShowNewState(controls, state, health);
      });
    }

    private void ShowNoTemplate(BrUserState state, BrHealthStatus health)
    {
      // A missing template uses the same button rules as transient blocking: init and restart
      // depend on NeedsReboot, and disable depends on licensing.
      var controls = new DesktopConsoleControls()
      {
        InitButtonIsEnabled = mController.CanTemplate && !state.NeedsReboot,
        InitButtonIsEnabledOEM = mController.CanTemplate && !state.NeedsReboot,
        RestartButtonIsEnabled = !state.NeedsReboot,
        DisableButtonIsEnabled = !health.IsDisabledUnlicensed
      };
      mThreads.InvokeOnUIThread(() =>
      {
        ShowNewState(controls, state, health);
      });
    }

    private void ShowValidTemplateState(BrUserState state, BrHealthStatus health)
    {
      // With a usable template both init buttons read Reinitialize and are enabled whenever the
      // controller can template.
      var controls = new DesktopConsoleControls()
      { 
        InitButtonContent = ValneMex.Properties.Resources.InitButton_Reinitialize,
        InitButtonIsEnabled = mController.CanTemplate,
        InitButtonContentOEM = ValneMex.Properties.Resources.InitButton_Reinitialize,
        InitButtonIsEnabledOEM = mController.CanTemplate,
        DisableButtonIsEnabled = !health.IsDisabledUnlicensed
      };
      mThreads.InvokeOnUIThread(() =>
      {
        ShowNewState(controls, state, health);
      });
    }

    private void ShowUserStateStopped(BrUserStateStopped state, BrHealthStatus health)
    {
      // A stopped state relabels the restart button Start and leaves it enabled by default.
      // RestartButton_Click checks for UserStateStopped and sends StartRequest.
      var controls = new DesktopConsoleControls()
      { 
        RestartButtonContent = ValneMex.Properties.Resources.Start,
        DisableButtonIsEnabled = !health.IsDisabledUnlicensed
      };
      mThreads.InvokeOnUIThread(() =>
      {
        ShowNewState(controls, state, health);
      });
    }

    public void ShowUserState(BrUserState state, BrHealthStatus health)
    {
      // Maps each device state to a Show* method. Paused templating falls back by template state:
      // no template, usable template, or the default state. Device states not listed here draw
      // nothing.
      switch (state.DeviceState)
      {
        case UserStateType.UserStateUnknown:
        case UserStateType.UserStateDeviceServiceNotInstalled:
        case UserStateType.UserStateDeviceServiceInstalledNotRunning:
        case UserStateType.UserStateNotRegistered:
          ShowDefaultState(state, health);
          break;
        case UserStateType.UserStateBlockedPermanent:
          ShowUserStateBlockedPermanent((BrUserStateBlockedPermanent)state, health);
          break;
        case UserStateType.UserStateBlockedTransient:
          ShowUserStateBlockedTransient((BrUserStateBlockedTransient)state, health);
          break;
        case UserStateType.UserStateNoTemplate:
          ShowNoTemplate(state, health);
          break;
        case UserStateType.UserStateRunning:
        case UserStateType.UserStateDisabled:
        case UserStateType.UserStateOperatingSystemUpgraded:
          ShowValidTemplateState(state, health);
          break;
        case UserStateType.UserStateStopped:
          ShowUserStateStopped((BrUserStateStopped)state, health);
          break;
        case UserStateType.UserStateForegroundTemplating:
        case UserStateType.UserStateBackgroundTemplating:
          // The cast assumes every foreground or background templating state is a
          // BrUserStateTemplating.
          BrUserStateTemplating brUserStateTemplating = (BrUserStateTemplating)state;
          if (brUserStateTemplating.IsPaused)
          {
            UserTemplateState tempState = state.CurrentUserTemplateState;
            if (tempState == UserTemplateState.NoTemplate)
            {
              ShowNoTemplate(state, health);
            }
            else if (tempState == UserTemplateState.UsableTemplate)
            {
              ShowValidTemplateState(state, health);
            }
            else
            {
              ShowDefaultState(state, health);
            }
          }
          else
          {
            ShowTemplatingState(brUserStateTemplating, health);
          }
          break;
      }
    }

    private string RemovePathFromURL(string url)
    {
      // Cuts at the first slash. For example, "server.example:8443/api/v1" becomes
      // "server.example:8443", and text with no slash comes back whole.
      int slashIndex = url.IndexOf("/");
      return slashIndex != -1 ? url.Substring(0, slashIndex) : url;
    }

    private void ProcessServerURL(string url)
    {
      if (url.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
      {
        BMSServer = RemovePathFromURL(url.Substring("http://".Length));
        BMSConnectionSecure = false;
      }
      else if (url.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
      {
        BMSServer = RemovePathFromURL(url.Substring("https://".Length));
        BMSConnectionSecure = true;
      }
      else
      {
        BMSServer = url;
        BMSConnectionSecure = false;
      }
    }

    public void ShowBMSServer(string bmsServer, ValneMex.BMSConnectivityStatus status, string groupName)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Trimmed before the emptiness test, so a server string of only spaces counts as not
        // configured.
        bmsServer = bmsServer.Trim();
        bool notConfigured = String.IsNullOrEmpty(bmsServer);
        // status is tested as flags: any status with the BMSConnectSuccess bit set counts as
        // connected.
        bool isConnected = (status & ValneMex.BMSConnectivityStatus.BMSConnectSuccess) != 0;
        bool isUnknown = status == ValneMex.BMSConnectivityStatus.BMSConnectUnknown;
        if (notConfigured)
        {
          ManagementStatus = Properties.Resources.ManagementStatusOffline;
        }
        else if (isConnected)
        {
          ManagementStatus = Properties.Resources.ManagementStatusConnected;
        }
        else
        {
          ManagementStatus = Properties.Resources.ManagementStatusDisconnected;
        }

        // A configured, connected server shows the running icon. No server or an unknown status
        // shows the unknown icon. A configured server that is neither connected nor unknown shows
        // the error icon.
        PolicyErrorIcon.Visibility = Helpers.BoolToVisiblityHidden(!notConfigured && !isConnected && !isUnknown);
        PolicyRunningIcon.Visibility = Helpers.BoolToVisiblityHidden(!notConfigured && isConnected);
        PolicyUnknownIcon.Visibility = Helpers.BoolToVisiblityHidden(notConfigured || isUnknown);
        BMSStatus = notConfigured ? ValneMex.Properties.Resources.BMSNotConfigured : BrConfigNames.BMSStatusToSingleUserString(status, false);
        BMSStatusDetail = notConfigured ? ValneMex.Properties.Resources.BMSNotConfigured : BrConfigNames.BMSStatusToSingleUserString(status, true);
        ProcessServerURL(bmsServer);
        BMSGroup = groupName;

        // Read by UpdateManagementButtons on its next call, for example from ReShowState or a tab
        // change.
        mDisableManagementUpdateButton = notConfigured;

        // The URL row collapses to zero height when no server is configured.
        PolicyURLRow.Height = notConfigured? new GridLength(0) : GridLength.Auto;

        var d = PropertyChanged;
        if (d != null) 
        {
          d(this, new PropertyChangedEventArgs("ManagementStatus"));
          d(this, new PropertyChangedEventArgs("BMSStatus"));
          d(this, new PropertyChangedEventArgs("BMSStatusDetail"));
          d(this, new PropertyChangedEventArgs("BMSServer"));
          d(this, new PropertyChangedEventArgs("BMSConnectionSecure"));
          d(this, new PropertyChangedEventArgs("BMSGroup"));
        }
      });
    }

    public void ShowBMSPolicy(ConfigType type, string policyName, DateTime? lastUpdate, DateTime? lastCheck, DateTime? nextCheck)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Only remote configuration shows the policy panel. There, a missing date reads Never and
        // an empty policy name reads None; any other configuration type collapses the panel and
        // clears the texts.
        if (type == ConfigType.Remote)
        {
          PolicyInfo.Visibility = Visibility.Visible;
          BMSPolicy = policyName != "" ? policyName : ValneMex.Properties.Resources.None;
          BMSPolicyLastUpdate = lastUpdate != null ? Helpers.DateTimeUserString(lastUpdate.Value) : ValneMex.Properties.Resources.Never;
          BMSPolicyLastCheck = lastCheck != null ? Helpers.DateTimeUserString(lastCheck.Value) : ValneMex.Properties.Resources.Never;
          BMSPolicyNextCheck = nextCheck != null ? Helpers.DateTimeUserString(nextCheck.Value) : ValneMex.Properties.Resources.Never;
        }
        else
        {
          PolicyInfo.Visibility = System.Windows.Visibility.Collapsed;
          BMSPolicy = "";
          BMSPolicyLastUpdate = "";
          BMSPolicyLastCheck = "";
          BMSPolicyNextCheck = "";
        }
        var d = PropertyChanged;
        if (d != null)
        {
          d(this, new PropertyChangedEventArgs("BMSPolicy"));
          d(this, new PropertyChangedEventArgs("BMSPolicyLastUpdate"));
          d(this, new PropertyChangedEventArgs("BMSPolicyLastCheck"));
          d(this, new PropertyChangedEventArgs("BMSPolicyNextCheck"));
        }

        // The closing redraw also runs UpdateManagementButtons, which picks up the latest
        // mDisableManagementUpdateButton value.
        ReShowState();
      });
    }

    public void UpdateSettingsRestrictions(bool policyOnSystem)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Policy on the system shows the policy notice and hides the settings tabs. Otherwise an
        // elevated user gets the tabs, and a non-elevated user gets the requires-admin notice. The
        // license edit button is hidden under policy, and its shield shows whenever the process is
        // not elevated.
        bool admin = Utils.IsAdmin();
        SettingsRequiresAdmin.Visibility = Helpers.BoolToVisiblity(!admin && !policyOnSystem);
        SettingsFromPolicy.Visibility = Helpers.BoolToVisiblity(policyOnSystem);
        SettingsTabs.Visibility = Helpers.BoolToVisiblity(admin && !policyOnSystem);
        LicenseEditIcon.Visibility = Helpers.BoolToVisiblity(!admin);
        LicenseEditButton.Visibility = Helpers.BoolToVisiblity(!policyOnSystem);
        ReShowState();
      });
    }
    
    private void UpdateManagementButtons()
    {
      bool managementInProgress = mUpdatePolicyState == ProcessState.InProgress;
      bool managementSuccess = mUpdatePolicyState == ProcessState.Succeeded;
      bool managementFailure = mUpdatePolicyState == ProcessState.Failed;
      bool managementDone = managementSuccess || managementFailure;
      // The button stays disabled while an update runs or no server is configured.
      ManagementUpdateButton.IsEnabled = !managementInProgress && !mDisableManagementUpdateButton;
      // The shared message appears in the progress area while the update runs and in the result
      // area once it succeeds or fails; with no server configured, both panels stay hidden.
      UpdatePolicyProgressMessage.Text = managementInProgress ? mUpdatePolicyMessage : "";
      UpdatePolicyResultMessage.Text = managementDone ? mUpdatePolicyMessage : "";
      UpdatePolicyComplete.Visibility = Helpers.BoolToVisiblity(managementDone && !mDisableManagementUpdateButton);
      UpdatePolicySuccessIcon.Visibility = Helpers.BoolToVisiblity(managementSuccess);
      UpdatePolicyFailIcon.Visibility = Helpers.BoolToVisiblity(managementFailure);
      UpdatePolicyProgress.Visibility = Helpers.BoolToVisiblity(managementInProgress && !mDisableManagementUpdateButton);
    }

    private void UpdateSupportButtons()
    {
      bool errorReportInProgress = mErrorReportState == ProcessState.InProgress;
      bool errorReportSuccess = mErrorReportState == ProcessState.Succeeded;
      bool errorReportFailure = mErrorReportState == ProcessState.Failed;
      bool errorReportDone = errorReportSuccess || errorReportFailure;
      bool clearLogsInProgress = mClearLogsState == ProcessState.InProgress;
      bool clearLogsSuccess = mClearLogsState == ProcessState.Succeeded;
      bool clearLogsFailure = mClearLogsState == ProcessState.Failed;
      bool clearLogsDone = clearLogsSuccess || clearLogsFailure;

      // The two support actions block each other while either one runs. Sending a report also
      // needs Reporting.Enabled, while saving and clearing do not.
      SendErrorReportButton.IsEnabled = !errorReportInProgress && !clearLogsInProgress && CppLibs.GetPropertyBoolean("Reporting.Enabled");
      SaveErrorReportButton.IsEnabled = !errorReportInProgress && !clearLogsInProgress;

      ErrorReportProgressMessage.Text = errorReportInProgress ? mErrorReportMessage : "";
      ErrorReportResultMessage.Text = errorReportDone ? mErrorReportMessage : "";
      // The open-folder button depends only on a non-empty report location from
      // SetErrorReportProgress, not on the report state.
      ErrorReportOpenFolderButton.Visibility = Helpers.BoolToVisiblity(!String.IsNullOrEmpty(mErrorReportLocation));
      ErrorReportComplete.Visibility = Helpers.BoolToVisiblity(errorReportDone);
      ErrorReportSuccessIcon.Visibility = Helpers.BoolToVisiblity(errorReportSuccess);
      ErrorReportFailIcon.Visibility = Helpers.BoolToVisiblity(errorReportFailure);
      ErrorReportProgress.Visibility = Helpers.BoolToVisiblity(errorReportInProgress);
      
      ClearLogFilesButton.IsEnabled = !errorReportInProgress && !clearLogsInProgress;
      ClearLogsProgressMessage.Text = clearLogsInProgress ? mClearLogsMessage : "";
      ClearLogsResultMessage.Text = clearLogsDone ? mClearLogsMessage : "";
      ClearLogsComplete.Visibility = Helpers.BoolToVisiblity(clearLogsDone);
      ClearLogsSuccessIcon.Visibility = Helpers.BoolToVisiblity(clearLogsSuccess);
      ClearLogsFailIcon.Visibility = Helpers.BoolToVisiblity(clearLogsFailure);
      ClearLogsProgress.Visibility = Helpers.BoolToVisiblity(clearLogsInProgress);
    }

    private void CancelButtonsSnoozes()
    {
      // Called from ShowNewState when the device state changes, and must run on the dispatcher's
      // thread.
      mThreads.DebugAssert_UIThread();
      mLog.Debug("Cancelling button snooze");
      mSnoozer.ClearAll();
    }

    private void SnoozeButton(Button b, bool longSnooze = false)
    {
      // Sets the snooze and redraws at once, so the clicked button turns disabled without waiting
      // for the next state. The init buttons use the long snooze.
      mThreads.InvokeOnUIThread(() =>
      {
        mSnoozer.SetSnooze(b, longSnooze);
        mLog.Debug("ReShowState starting snooze");
        ReShowState();
      });
    }

    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      var scrollviewer = sender as ScrollViewer;
      if (scrollviewer != null)
      {
        // Each wheel event scrolls exactly one line in its direction, however large the delta.
        // Marking the event Handled stops the default scrolling.
        if (e.Delta > 0)
          scrollviewer.LineUp();
        else
          scrollviewer.LineDown();
        e.Handled = true;
      }
    }

    private void MainAppWindow_KeyDown(object sender, KeyEventArgs e)
    {
      // F1 opens the same tab-specific help as the help tab button.
      if (e.Key == Key.F1)
      {
        mLog.Debug("Help key pressed");
        OpenHelp();
      }
    }

    private void MainTabLiveView_Click(object sender, RoutedEventArgs e)
    {
      mController.LaunchStatusMonitor();
    }

    private void MainTabHelp_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Help button click");
      OpenHelp();
    }

    private void OpenHelp()
    {
      // Unknown or null tabs leave the topic empty, and the empty topic is still passed to
      // LaunchHelpPage.
      string topic = "";

      if (mCurrentMainTab == MainTabStatus)
      {
        topic = "StatusTab";
      }
      else if (mCurrentMainTab == MainTabSettings)
      {
        topic = "SettingsTab";
      }
      else if (mCurrentMainTab == MainTabSecurity)
      {
        topic = "SecurityAlertsTab";
      }
      else if (mCurrentMainTab == MainTabSupport)
      {
        topic = "SupportTab";
      }

      mController.LaunchHelpPage(topic);
    }

    private void HealthStatusHelpIcon_Click(object sender, RoutedEventArgs e)
    {
      // Opens the topic that ShowHealthStatus chose for the detail message currently shown.
      mController.LaunchHelpPage(mHealthHelpTopic);
    }

    private void InitializeButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Initialize/cancel button click");
      // Only when InitializationRequest returns true are both init buttons snoozed, with the long
      // snooze. A false result is logged as the user cancelling.
      if (mController.InitializationRequest(mCurrentUserState))
      {
        SnoozeButton(InitializeButton, true);
        SnoozeButton(InitializeButtonOEM, true);
      }
      else
      {
        mLog.Debug("User cancelled after initialize/cancel button click");
      }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
      // A null (indeterminate) checkbox counts as unchecked.
      bool addToStartMenu = ActivateAddToStartMenu.IsChecked != null && ActivateAddToStartMenu.IsChecked.Value;
      bool enableCloudUploadImmediately = ActivateEnableCloudUpload.IsChecked != null && ActivateEnableCloudUpload.IsChecked.Value;
      DoActivateButtonClick(addToStartMenu, enableCloudUploadImmediately);
    }

    private void DoActivateButtonClick(bool addToStartMenu, bool enableCloudUploadImmediately)
    {
      mLog.Debug("Activate button click");
      // On success, both the activate and disable buttons are snoozed, and the expected activation
      // is recorded and published to the bindings straight away.
      if (mController.ActivateRequest(addToStartMenu, enableCloudUploadImmediately))
      {
        SnoozeButton(ActivateButton);
        SnoozeButton(DisableButton);
        mExpectProductActivation = true;
        UpdateActivatedState();
      }
      else
      {
        mLog.Debug("User cancelled after activate button click");
      }
    }

    private void DisableButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Disable/Enable button click");
      // EnableDisableRequest gets the stored state; a true result snoozes the button and a false
      // result is logged as the user cancelling.
      if (mController.EnableDisableRequest(mCurrentUserState))
      {
        SnoozeButton(DisableButton);
      }
      else
      {
        mLog.Debug("User cancelled after disable/enable button click");
      }
    }

    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
      // A stopped state sends StartRequest and snoozes the button without checking any result. Any
      // other state asks RestartRequest, where false means the user cancelled.
      if (mCurrentUserState.DeviceState == UserStateType.UserStateStopped)
      {
        mLog.Debug("Start button click");
        mController.StartRequest();
        SnoozeButton(RestartButton);
      }
      else
      {
        mLog.Debug("Restart button click");
        if (mController.RestartRequest())
        {
          SnoozeButton(RestartButton);
        }
        else
        {
          mLog.Debug("User cancelled after restart button click");
        }
      }
    }

    private void LicenseEditButton_Click(object sender, RoutedEventArgs e)
    {
      // A non-elevated process relaunches elevated with "editLicense" and stops here. An elevated
      // one fills in the current key and swaps the panels.
      if (!Bralara.Utils.IsAdmin())
      {
        mLog.Debug("License edit button click as user");
        RelaunchAsAdmin("editLicense");
        return;
      }

      mLog.Debug("License edit button click as admin");
      LicenseTextBox.Text = mCurrentLicenseKey;
      mEditingLicense = true;
      UpdateLicenseControls();
    }

    private void LicenseApplyButton_Click(object sender, RoutedEventArgs e)
    {
      if (!mEditingLicense)
      {
        return;
      }
      mLog.Debug("License apply button click");
      // The trimmed key is stored before ApplyLicense receives it, so a later cancel restores the
      // key just applied.
      mCurrentLicenseKey = LicenseTextBox.Text.Trim();
      mController.ApplyLicense(mCurrentLicenseKey, mCurrentUserState);
      mEditingLicense = false;
      UpdateLicenseControls();
    }

    private void LicenseCancelButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("License cancel button click");
      LicenseTextBox.Text = mCurrentLicenseKey;
      mEditingLicense = false;
      UpdateLicenseControls();
    }

    private void LicenseTextBox_KeyDown(object sender, RoutedEventArgs e)
    {
      if (!mEditingLicense)
      {
        return;
      }
      // The handler's parameter is typed RoutedEventArgs and cast to KeyEventArgs. Return applies
      // the key and is marked Handled.
      if (((KeyEventArgs)e).Key == System.Windows.Input.Key.Return)
      {
        LicenseApplyButton_Click(sender, null);
        e.Handled = true;
      }
    }

    private void SendErrorReport_Click(object sender, RoutedEventArgs e)
    {
      // Runs only while the button is enabled, so a click cannot start a second report while one
      // of the support actions is running.
      if (!SendErrorReportButton.IsEnabled)
      {
        return;
      }

      mLog.Debug("Send error report clicked");
      // Clearing both states removes old results once the controller's next progress callback
      // redraws the panels; the comment box goes to the log before the report is requested.
      mErrorReportState = ProcessState.None;
      mClearLogsState = ProcessState.None;
      WriteCommentBoxToLogs();
      mController.SendErrorReport();
    }

    private void SaveErrorReport_Click(object sender, RoutedEventArgs e)
    {
      if (!SaveErrorReportButton.IsEnabled)
      {
        return;
      }

      mLog.Debug("Save error report clicked");
      mErrorReportState = ProcessState.None;
      mClearLogsState = ProcessState.None;
      WriteCommentBoxToLogs();
      mController.SaveErrorReport();
    }

    private void ErrorReportOpenFolder_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Open error report folder clicked");
      // Opens the location recorded by the last SetErrorReportProgress call and selects the file
      // there.
      Helpers.OpenFileLocationAndSelect(mErrorReportLocation);
    }

    private void ClearLogFilesButton_Click(object sender, RoutedEventArgs e)
    {
      if (!ClearLogFilesButton.IsEnabled)
      {
        return;
      }

      mLog.Debug("Clear logs clicked");
      mErrorReportState = ProcessState.None;
      // Clearing logs also resets any earlier error-report result, like the report handlers do.
      mClearLogsState = ProcessState.None;
      mController.ClearLogFiles();
    }

    private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Privacy policy click");
      mController.LaunchPrivacyPolicy();
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("About button click");
      mController.LaunchAboutPage();
    }

    private void ManagementUpdateButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Management Update Policy button click");
      // Progress and results come back through SetUpdatePolicyProgress.
      mController.RequestRemoteManagementUpdate();
    }

    private void SettingsEditButton_Click(object sender, RoutedEventArgs e)
    {
      mLog.Debug("Settings edit button click");
      // Always relaunches elevated with the settings-tab argument, whatever the current elevation.
      RelaunchAsAdmin(App.kArgTabSettings);
    }

    private void FeaturesUntrusted_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      // The save button is updated first, then the tree expansion is refreshed from the untrusted
      // checkbox.
      Features_Click(sender, e);
      UpdateUntrustedTree();
    }

    private void Features_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      var chk = sender as System.Windows.Controls.CheckBox;
      if (chk != null)
      {
        // The log line includes the checkbox name and its new IsChecked value; non-checkbox
        // senders skip logging.
        mLog.Debug(string.Format("{0} checkbox set to {1}", chk.Name, chk.IsChecked));
      }
      
      if (mFeatureControllers == null)
      {
        return;
      }

      // Recomputed on every click, so undoing all edits turns the save button off again.
      bool anyChanges = mFeatureControllers.Any(controller => controller.HasChanged());
      FeaturesSave.IsEnabled = anyChanges;
    }

    private void FeaturesSave_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      SaveFeatures();
    }

    private void SaveFeatures()
    {
      List<string> pendingRelaunches = new List<string>();

      // The restart notices are collected from the warnings visible before saving. A visible
      // attachments warning replaces all the others with the single logout notice.
      if (AttachmentsWarning.IsVisible)
      {
        pendingRelaunches.Add(Properties.Resources.FeaturesRequiresLogoutMsg);
      }
      else
      {
        if (BrowserChromeCloseWarning.IsVisible)
        {
          pendingRelaunches.Add(Properties.Resources.FeaturesRequiresCloseChromeMsg);
        }

        if (BrowserIECloseWarning.IsVisible)
        {
          pendingRelaunches.Add(Properties.Resources.FeaturesRequiresCloseIEMsg);
        }

        if (WordRestartOutlookWarning.IsVisible || PowerpntRestartOutlookWarning.IsVisible
          || ExcelRestartOutlookWarning.IsVisible || AcrobatRestartOutlookWarning.IsVisible
          || ImagesRestartOutlookWarning.IsVisible || VideosRestartOutlookWarning.IsVisible
          || ArchivesRestartOutlookWarning.IsVisible || ExecutableRestartOutlookWarning.IsVisible
          || OtherTypesRestartOutlookWarning.IsVisible)
        {
          pendingRelaunches.Add(Properties.Resources.FeaturesRequiresCloseOutlookMsg);
        }
      }

      // Every feature controller saves, changed or not. The controller then rescans and the tabs
      // are refreshed, because feature values can change which tabs are shown.
      foreach (FeatureController fc in mFeatureControllers)
      {
        fc.Save();
      }

      mController.RescanMachineSpec();

      UpdateTabs();

      // For example, visible browser-close and mail-restart warnings produce one message box with
      // the two notices separated by a newline.
      if (pendingRelaunches.Count != 0)
      {
        var reason = string.Join("\n", pendingRelaunches.ToArray());
        ShowMessageBox(reason, ValneMex.Properties.Resources.GenericTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      
      DisableFeatureSaveControls();
    }

    private void RevertUnsavedFeatures()
    {
      // Reinit convenience controllers for editing from their config source
      foreach (FeatureController fc in mFeatureControllers)
      {
        // Reset reloads each controller from its configuration source, dropping the edits.
        fc.Reset();
      }

      DisableFeatureSaveControls();
    }

    private void DisableFeatureSaveControls()
    {
      FeaturesSave.IsEnabled = false;
    }

    private void WriteCommentBoxToLogs()
    {
      // Reads the comments text box, so it must run on the dispatcher's thread.
      mThreads.DebugAssert_UIThread();
      mController.WriteTextToLog(ErrorReportComments.Text);
    }

    private void SetTabStyle(TabControl tabControl, string styleName)
    {
      // Changing Style can change the selection, so the selected index is saved first and restored
      // afterwards. A resource that is not a Style leaves the current style in place.
      int currentlySelectedIndex = tabControl.SelectedIndex;
      var style = Application.Current.FindResource(styleName) as Style;
      if (style != null)
      {
        tabControl.Style = style;
      }
      tabControl.SelectedIndex = currentlySelectedIndex;
    }

    public void UpdateTabs()
    {
      // Reads the visibility properties again on every call. Before any tab is hidden, the
      // selection is moved off it: the security tab falls back to Status, and settings sub-tabs
      // fall back in the order Features, Intranet, Trusted.
      mThreads.InvokeOnUIThread(() =>
      {
        bool showSecurity = CppLibs.GetPropertyBoolean("LAVA.Enabled") && CppLibs.GetPropertyBoolean("UserInteraction.ShowLAVA");
        bool showSettingsTab = CppLibs.GetPropertyBoolean("vSentry.DesktopConsoleShowChangeSettingsPage");
        bool showFeatures = !IsOEMProduct && CppLibs.GetPropertyBoolean("UserInteraction.ShowFeatures");
        bool showProtectionSettings = !IsOEMProduct && CppLibs.GetPropertyBoolean("Containment.Enabled");
        bool showStatusMonitor = CppLibs.GetAllowStatusMonitor() && CppLibs.GetPropertyBoolean("UserInteraction.ShowStatusMonitor");
        // Help is shown only for OEM products, and live view only when both the status-monitor
        // permission and the property allow it.
        bool showHelp = IsOEMProduct; // Always show help button for OEM since it's the only way for user to access help in this console

        MainTabSettings.Visibility = Helpers.BoolToVisiblity(!IsOEMProduct || showSettingsTab);
        
        bool securityTabWasMadeInvisibleAndSelected = !showSecurity && (mCurrentMainTab == MainTabSecurity);
        if (securityTabWasMadeInvisibleAndSelected)
        {
          MainTabStatus.IsSelected = true;
        }

        // For OEM with a settings page, the Management sub-tab is swapped for Settings; for
        // non-OEM without one, Settings is swapped for Management.
        if (IsOEMProduct && showSettingsTab && (mCurrentManagementSettingsTab == SettingsTabManagement))
        {
          SettingsTabSettings.IsSelected = true;
        }
        else if (!IsOEMProduct && !showSettingsTab && (mCurrentManagementSettingsTab == SettingsTabSettings))
        {
          SettingsTabManagement.IsSelected = true;
        }

        // Non-OEM products never show the OEM sub-tab, so a selection left there moves to the
        // first settings sub-tab still shown.
        if (!IsOEMProduct && (mCurrentSettingsTab == SettingsTabOEM))
        {
          if (showFeatures)
          {
            SettingsTabFeatures.IsSelected = true;
          }
          else if (showProtectionSettings)
          {
            SettingsTabIntranet.IsSelected = true;
          }
          else
          {
            SettingsTabTrusted.IsSelected = true;
          }
        }
        else if (!showFeatures && (mCurrentSettingsTab == SettingsTabFeatures))
        {
          if (showProtectionSettings)
          {
            SettingsTabIntranet.IsSelected = true;
          }
          else
          {
            SettingsTabTrusted.IsSelected = true;
          }
        }
        else if (!showProtectionSettings &&
          ((mCurrentSettingsTab == SettingsTabIntranet) ||
          (mCurrentSettingsTab == SettingsTabCloudSaas) ||
          (mCurrentSettingsTab == SettingsTabPlacement) ||
          (mCurrentSettingsTab == SettingsTabAdvanced)))
        {
          if (showFeatures)
          {
            SettingsTabFeatures.IsSelected = true;
          }
          else
          {
            SettingsTabTrusted.IsSelected = true;
          }
        }

        // OEM uses the single plain style for the management and support tab controls. The
        // settings tabs use it only for a non-OEM product with neither feature nor protection
        // sub-tabs.
        bool settingsInSubTabs = IsOEMProduct;
        SetTabStyle(ManagementSettingsTabs, settingsInSubTabs ? "SinglePlainTabControl" : "StretchedBorderedTabControl");
        bool protectionSettingsInSubTabs = !showProtectionSettings && !showFeatures && !IsOEMProduct;
        SetTabStyle(SettingsTabs, protectionSettingsInSubTabs ? "SinglePlainTabControl" : "StretchedPlainTabControl");
        bool supportInSubTabs = IsOEMProduct;
        SetTabStyle(SupportTabs, supportInSubTabs ? "SinglePlainTabControl" : "StretchedBorderedTabControl");

        SettingsTabManagement.Visibility = Helpers.BoolToVisiblity(!IsOEMProduct);
        SettingsTabSettings.Visibility = Helpers.BoolToVisiblity(showSettingsTab);
        SettingsTabOEM.Visibility = Helpers.BoolToVisiblity(IsOEMProduct);
        SettingsTabFeatures.Visibility = Helpers.BoolToVisiblity(showFeatures);
        SettingsTabIntranet.Visibility = Helpers.BoolToVisiblity(showProtectionSettings);
        SettingsTabCloudSaas.Visibility = Helpers.BoolToVisiblity(showProtectionSettings);
        SettingsTabPlacement.Visibility = Helpers.BoolToVisiblity(showProtectionSettings);
        SettingsTabAdvanced.Visibility = Helpers.BoolToVisiblity(showProtectionSettings);
        TrustIntranetSites.Visibility = Helpers.BoolToVisiblity(showProtectionSettings);
        SupportTabInfo.Visibility = Helpers.BoolToVisiblity(!IsOEMProduct);
        MainTabSecurity.Visibility = Helpers.BoolToVisiblity(showSecurity);
        MainTabLiveView.Visibility = Helpers.BoolToVisiblity(showStatusMonitor);
        MainTabHelp.Visibility = Helpers.BoolToVisiblity(showHelp);
        // The divider shows only when both live view and help buttons are shown.
        MainTabButtonDivider.Visibility = Helpers.BoolToVisiblity(showStatusMonitor && showHelp);
      });
    }

    private void UpdateLicenseControls()
    {
      // The status action panel and the license edit panel are never visible at the same time.
      StatusActionsPanel.Visibility = Helpers.BoolToVisiblity(!mEditingLicense);
      LicenseEditPanel.Visibility = Helpers.BoolToVisiblity(mEditingLicense);
    }

    public void UpdateLicenseInfo(BrLicenseInfo info)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // The label depends on whether the base features are licensed; the key is kept for the
        // edit box, and the whole panel is hidden for OEM.
        LicenseLabel.Content = info.BaseFeaturesLicensed ? Properties.Resources.LicenseDescription_Licensed : Properties.Resources.LicenseDescription_ExpiredLicensed;
        LicenseDescriptionBox.Content = info.Description;
        LicenseDisplayPanel.Visibility = Helpers.BoolToVisiblity(!IsOEMProduct);
        mCurrentLicenseKey = info.LicenseKey;
      });
    }

    private void Sort(string sortBy, bool ascending)
    {
      // Any existing sort is replaced by a single sort key.
      ICollectionView dataView = CollectionViewSource.GetDefaultView(mController.SecurityTableList);
      dataView.SortDescriptions.Clear();
      // Localized header texts map to SecurityFile sort names; a text that matches none is used
      // unchanged as the property name.
      if (sortBy == Properties.Resources.SecurityTimeStamp)
      {
        sortBy = SecurityFile.kTimeSortName;
      }
      else if (sortBy == Properties.Resources.SecuritySeverity)
      {
        sortBy = SecurityFile.kSeveritySortName;
      }
      else if (sortBy == Properties.Resources.SecurityAlert)
      {
        sortBy = SecurityFile.kAlertSortName;
      }
      else if (sortBy == Properties.Resources.SecurityResponse)
      {
        sortBy = SecurityFile.kResponseSortName;
      }
      else if (sortBy == Properties.Resources.SecurityAction)
      {
        sortBy = SecurityFile.kActionSetSortName;
      }

      SortDescription sd = new SortDescription(sortBy, Helpers.BoolToSortOrder(ascending));
      dataView.SortDescriptions.Add(sd);
      dataView.Refresh();
    }

    private void SecurityTable_ColumnClick(object sender, RoutedEventArgs e)
    {
      // Ignores clicks that did not come from a header, and clicks on the padding header.
      GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
      if (headerClicked == null || headerClicked.Role == GridViewColumnHeaderRole.Padding)
      {
        return;
      }

      bool ascending = false;
      // A new header always sorts ascending. Clicking the same header again flips the direction:
      // ascending, then descending, then ascending. The arrow template follows the direction, and
      // the previous header loses its arrow.
      if (headerClicked != mSecurityLastHeaderClicked || !mSecurityLastAscending)
      {
        ascending = true;
        headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
      }
      else
      {
        headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
      }

      if (mSecurityLastHeaderClicked != null && mSecurityLastHeaderClicked != headerClicked)
      {
        mSecurityLastHeaderClicked.Column.HeaderTemplate = Resources["HeaderTemplateNoArrow"] as DataTemplate;
      }

      mSecurityLastHeaderClicked = headerClicked;
      mSecurityLastAscending = ascending;
      Sort(headerClicked.Column.Header as string, ascending);
    }

    private void OpenSecurityFile(SecurityFile file)
    {
      // OEM products never open security files.
      if (IsOEMProduct)
      {
        return;
      }

      if (file == null)
      {
        return;
      }

      // The id is turned into a string by concatenation, so a null id gives an empty string;
      // quotes are removed and the result is wrapped in quotes. An id of 42 becomes "\"42\"".
      string arguments = "\"" + (file.Id + "").Replace("\"", "") + "\"";
      const bool noElevate = true;

      // Launches the inspector from the install directory with noElevate set, and shows a message
      // box if the launch fails.
      if (!Utils.SpawnLow(Utils.InstallLaunchDir() + "servers\\BrSecurityAlertInspector.exe", arguments, noElevate))
      {
        ShowMessageBox(Properties.Resources.LaunchSecurityViewerFailMsg, ValneMex.Properties.Resources.GenericTitle);
      }
    }

    private void SecurityTable_ItemClick(object sender, MouseButtonEventArgs e)
    {
      // A double-click or press on a row opens that row's SecurityFile; non-row senders are
      // ignored.
      var item = sender as ListViewItem;
      if (item == null)
      {
        return;
      }

      OpenSecurityFile(item.Content as SecurityFile);
    }

    private void SecurityTable_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (e.Key == System.Windows.Input.Key.Return)
      {
        // Return opens the selected row, and OpenSecurityFile ignores a null selection.
        OpenSecurityFile(SecurityTable.SelectedItem as SecurityFile);
      }
    }

    public void SetErrorReportProgress(ProcessState state, string message, string location = "")
    {
      // An empty location hides the open-folder button. The state, message and location are
      // replaced together before the buttons redraw.
      mThreads.InvokeOnUIThread(() =>
      {
        mErrorReportState = state;
        mErrorReportMessage = message;
        mErrorReportLocation = location;
        
        UpdateSupportButtons();
      });
    }

    public void SetClearLogsProgress(ProcessState state, string message)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Updates the clear-logs state and message, then redraws both support actions, since each
        // one blocks the other while running.
        mClearLogsState = state;
        mClearLogsMessage = message;
        
        UpdateSupportButtons();
      });
    }

    public void SetUpdatePolicyProgress(ProcessState state, string message)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Redraws through UpdateManagementButtons, which still hides the panels if no server is
        // configured.
        mUpdatePolicyState = state;
        mUpdatePolicyMessage = message;
        
        UpdateManagementButtons();
      });
    }

    public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
      // Returns Cancel without showing anything before mThreads is ready. Otherwise it waits for
      // the user's answer through SyncInvokeOnUIThread, with this window as owner.
      if (!mThreads.Ready())
      {
        Bralara.Log.DefaultLog().Warn("ShowMessageBox Invoke requested before control handle available");
        return MessageBoxResult.Cancel;
      }

      return mThreads.SyncInvokeOnUIThread(() =>
      {
        return MessageBox.Show(this, text, caption, buttons, image);
      });
    }

    public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons)
    {
      // Same as the full overload, with no icon.
      return ShowMessageBox(text, caption, buttons, MessageBoxImage.None);
    }

    public MessageBoxResult ShowMessageBox(string text, string caption)
    {
      // OK button only and no icon.
      return ShowMessageBox(text, caption, MessageBoxButton.OK, MessageBoxImage.None);
    }

    public string ShowSaveFileDialog(string title, string defaultName, string filter)
    {
      // Returns null before mThreads is ready, and otherwise whatever Helpers.ShowSaveFileDialog
      // returns for this window.
      if (!mThreads.Ready())
      {
        Bralara.Log.DefaultLog().Warn("ShowDialog requested before control handle available");
        return null;
      }

      return mThreads.SyncInvokeOnUIThread(() =>
      {
        return Helpers.ShowSaveFileDialog(this, title, defaultName, filter);
      });
    }

    public void SetThreatCounters(int info, int low, int medium, int high, int total)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Any counter update switches the security status to the running icon.
        SecurityErrorIcon.Visibility = Helpers.BoolToVisiblityHidden(false);
        SecurityRunningIcon.Visibility = Helpers.BoolToVisiblityHidden(true);
        SecurityUnknownIcon.Visibility = Helpers.BoolToVisiblityHidden(false);
        SecurityThreatsInfo.Content = info.ToString();
        SecurityThreatsLow.Content = low.ToString();
        SecurityThreatsMedium.Content = medium.ToString();
        SecurityThreatsHigh.Content = high.ToString();
        SecurityThreatsTotal.Content = total.ToString();
      });
    }

    public void SetDocumentCounters(long docs, long previews, long webPages, long vms, long cumulativeDocs, long cumulativeWebPages)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Counters are stored as strings for the bound labels, and each change is then announced
        // by name.
        CountDocs = docs.ToString();
        CountPreviews = previews.ToString();
        CountWebPages = webPages.ToString();
        CountVMs = vms.ToString();
        CumulativeDocs = cumulativeDocs.ToString();
        CumulativeWebPages = cumulativeWebPages.ToString();
        var d = PropertyChanged;
        if (d != null)
        {
          d(this, new PropertyChangedEventArgs("CountDocs"));
          d(this, new PropertyChangedEventArgs("CountPreviews"));
          d(this, new PropertyChangedEventArgs("CountWebPages"));
          d(this, new PropertyChangedEventArgs("CountVMs"));
          d(this, new PropertyChangedEventArgs("CumulativeDocs"));
          d(this, new PropertyChangedEventArgs("CumulativeWebPages"));
        }
      });
    }

    public void RefreshSecurityTable()
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Refreshes the default view so the sort set by Sort is applied again to the list's
        // current contents.
        CollectionViewSource.GetDefaultView(mController.SecurityTableList).Refresh();
      });
    }

    public void RefreshSettings()
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // Returns when the controller list is null; otherwise every registered settings controller
        // reloads its control from configuration.
        if (mSettingsControllers == null)
        {
          return;
        }

        foreach (IUIController controller in mSettingsControllers)
        {
          controller.Refresh();
        }
      });
    }

    public void RefreshLogLevel()
    {
      mThreads.InvokeOnUIThread(() =>
      {
        if (mLogLevel == null)
        {
          return;
        }

        // Runs only once InitSettingsControllers has created the log-level controller.
        mLogLevel.Refresh();
      });
    }

    public void ShowOEMFingerprint(string fingerprint)
    {
      string buf = ValneMex.Properties.Resources.Unknown;
      // Needs at least 16 characters and groups the first 16 into four dashed blocks. For example,
      // "0123456789ABCDEF" becomes "0123-4567-89AB-CDEF"; extra characters are dropped, and
      // shorter input shows Unknown.
      if (fingerprint.Length >= 16)
      {
        buf = fingerprint.Substring(0, 4);
        buf += '-';
        buf += fingerprint.Substring(4, 4);
        buf += '-';
        buf += fingerprint.Substring(8, 4);
        buf += '-';
        buf += fingerprint.Substring(12, 4);
      }
      mThreads.InvokeOnUIThread(() =>
      {
        OEMFingerprint.Text = buf;
      });
    }

    public void ShowSystemInfo(ReadOnlyCollection<ValneMex.SystemInfoEntry> infoList)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        mSoftwareInfoList.Clear();
        mHardwareInfoList.Clear();

        // Entries are split by IsSoftware into the two buffers, keeping their input order.
        foreach (SystemInfoEntry info in infoList)
        {
          if (info.IsSoftware)
          {
            mSoftwareInfoList.Add(info);
          }
          else
          {
            mHardwareInfoList.Add(info);
          }
        }

        // New read-only wrappers give each list a new ItemsSource, so the views rebind to the
        // refilled buffers; the wait label is then swapped for the viewer.
        SupportInfoSoftware.ItemsSource = new ReadOnlyCollection<SystemInfoEntry>(mSoftwareInfoList);
        SupportInfoHardware.ItemsSource = new ReadOnlyCollection<SystemInfoEntry>(mHardwareInfoList);

        SupportInfoWaitLabel.Visibility = Visibility.Collapsed;
        SupportInfoViewer.Visibility = Visibility.Visible;
      });
    }

    public void ShowAppPackInfo(string appPackSummary)
    {
      mThreads.InvokeOnUIThread(() =>
      {
        // An empty summary hides the app pack section.
        AppPackInfo.Visibility = Helpers.BoolToVisiblity(appPackSummary != "");
        AppPackVersions.Text = appPackSummary;
      });
    }

    /// <summary>
    /// Holds the button texts, enabled flags and progress bar visibility for one redraw. The
    /// constructor sets defaults, and each Show* method changes only the fields that differ for its
    /// state.
    /// </summary>
    private class DesktopConsoleControls
    {
      public string InitButtonContent { get; set; }
      public bool InitButtonIsEnabled { get; set; }
      public string InitButtonContentOEM { get; set; }
      public bool InitButtonIsEnabledOEM { get; set; }
      public string RestartButtonContent { get; set; }
      public bool RestartButtonIsEnabled { get; set; }
      public bool DisableButtonIsEnabled { get; set; }
      public Visibility ProgressBarVisibility { get; set; }

      public DesktopConsoleControls()
      {
        // The defaults are: Initialize on both init buttons, which start disabled; Restart
        // enabled; disable off; progress bar collapsed.
        InitButtonContent = ValneMex.Properties.Resources.InitButton_Initialize;
        InitButtonIsEnabled = false;
        InitButtonContentOEM = ValneMex.Properties.Resources.InitButton_Initialize;
        InitButtonIsEnabledOEM = false;
        RestartButtonContent = ValneMex.Properties.Resources.Restart;
        RestartButtonIsEnabled = true;
        DisableButtonIsEnabled = false;
        ProgressBarVisibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// The values match the order of the main tabs. kStatusTab is 0, so an unset mInitialTab shows
    /// the status tab.
    /// </summary>
    private enum InitialTab
    {
      kStatusTab = 0,
      kSettingsTab = 1,
      kSupportTab = 2
    }

    /// <summary>
    /// The values match the slider positions that UpdatePlacementPanel casts to this enum: 0 is
    /// unrestricted and 2 is strict.
    /// </summary>
    private enum PlacementSetting
    {
      Strict = 2,
      Restricted = 1,
      Unrestricted = 0
    }
  }
}
