/*
 * Shows live micro-VM and application statistics from a device service in a narrow side window.
 * The constructor picks Easy or Advanced mode and binds the thumbnail stack to a shared VM
 * collection. In Advanced mode it also binds three detail list views, builds sortable columns for
 * them and adds Ctrl-key toggles. A background thread polls about once a second, builds the new
 * detail objects off the UI thread and posts them to the Dispatcher. An AutoResetEvent keeps at
 * most one UI update queued at a time. Closing signals that thread to stop, waits up to five
 * seconds for it, then stops the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Security.Principal;
using System.Threading;
using System.ComponentModel;
using Bralara;
using System.Windows.Media;
using System.Windows.Markup;

namespace BellaLia
{
    public partial class BellaLia_MainWindow : Window
    {
        /// <summary>
        /// InitializeMode casts an integer property straight to this enum, so the implicit values
        /// Easy=0 and Advanced=1 are part of that setting's meaning.
        /// </summary>
        enum Mode
        {
            Easy,
            Advanced
        };

        Bralara.Log mLog = new Log("MainWindow");
        Bralara.Log mThreadLog = new Log("PollThread");
        
        /// <summary>
        /// Started in the constructor, queried from the poll thread in UpdateGUIContent, and
        /// stopped in MainAppWindow_Closing only after that thread has been asked to stop.
        /// </summary>
        ValneMex.DeviceServiceSM mDeviceService;
        Thread mThread;
        /// <summary>
        /// Manual-reset, so once Closing sets it, it stays signaled. Both the loop's one-second
        /// wait and the zero-timeout check inside UpdateGUIContent then see the stop request.
        /// </summary>
        ManualResetEvent mStopThread = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled so the first update can proceed. Each successful WaitOne(0) in
        /// UpdateGUIContent clears it, and the dispatched UI work sets it again, so a new update is
        /// dropped while the previous one is still queued on the Dispatcher.
        /// </summary>
        AutoResetEvent mUpdateComplete = new AutoResetEvent(true);

        Mode mMode;

        const int kPollSleepMs = 1000;      // sleep for 1 second
        /// <summary>
        /// Divided by kPollSleepMs in PollThreadLoop: 180000 / 1000 gives 180 iterations, so
        /// detailed logging runs on iterations 0, 180, 360 and so on, about every three minutes
        /// plus the update time.
        /// </summary>
        const int kPollDebugPeriod = 180000; // display performance check every period
        
        // Log type polling warnings 3 times
        const int kPollPerfWarnings = 3;
        /// <summary>
        /// 1000 * 2 = 2000 ms; any single UpdateGUIContent call slower than this counts as a
        /// performance warning.
        /// </summary>
        const int kPollPerfMaxMs = kPollSleepMs * 2;

        /// <summary>
        /// Filled by UpdateAll only inside the Dispatcher callback, so these collections, which the
        /// list controls are bound to, change only on the UI thread.
        /// </summary>
        DetailCollection<AppDetail> mAppDetails = new DetailCollection<AppDetail>();
        DetailCollection<VmDetail> mVmDetails = new DetailCollection<VmDetail>();

        // Here, we are relying the visibility of the containers to stack the objects and WPF will take care of the rest
        // List of the different thumbnail control stacks
        List<UIElement> mThumbnailPaneList;
        /// <summary>
        /// Minimum width with only thumbnails or only details showing;
        /// ToggleExtendedModeAndAdjustSize doubles it when both are visible.
        /// </summary>
        const double kDefaultWidth = 420;
        const double kDetailsWidth = 420;

        // List of different detail panes
        List<UIElement> mDetailPaneList;

        public BellaLia_MainWindow()
        {
            InitializeComponent();

            // Register with identity library for automatic response
            Utils.RegisterForBringToFront(this);

            // start service connection
            mDeviceService = new ValneMex.DeviceServiceSM();
            // Started before the poll thread so the service connection is already under way when
            // the first stats request is made.
            mDeviceService.BeginFetch();

            // Sidebar is visible initially, but off-screen and on the far-left
            Width = kDefaultWidth;
            // The window is placed three widths left of the virtual screen's left edge, so it is
            // off-screen until Loaded moves it. For example, with VirtualScreenLeft 0 and width
            // 420, Left becomes -1260.
            Left = SystemParameters.VirtualScreenLeft - Width * 3;

            // Must run before any of the mMode checks below, since mMode has no other assignment.
            InitializeMode();

            // On top of everything
            MainAppWindow.Topmost = ValneMex.CppLibs.GetPropertyBoolean("StatusMonitor.AlwaysOnTop");
            bool isOemProduct = ValneMex.CppLibs.GetPropertyBoolean("IsOEMProduct");

            // These two lists drive ToggleExtendedModeAndAdjustSize (which is shown) and
            // ResizeDetailPanes (only the detail list).
            mThumbnailPaneList = new List<UIElement> { VmThumbnailStack };
            // Detail stacks
            mDetailPaneList = new List<UIElement>
                {
                    AppDetailsGeneral,
                    VmDetailsActivity,
                    VmDetailsMemory
                };
            // Display all VMs by default but let the user hide the pane.
            VmThumbnailStack.ItemsSource = mVmDetails;

            // In Easy mode the detail panes get no ItemsSource, no columns and no shortcuts, so
            // they stay empty and collapsed for the life of the window.
            if (mMode == Mode.Advanced)
            {
                AppDetailsGeneral.ItemsSource = mAppDetails;
                VmDetailsActivity.ItemsSource = mVmDetails;
                VmDetailsMemory.ItemsSource = mVmDetails;
            }

            // create groups on column click
            SortableGroup groupWithAllDetails = null;
            // Remains null in Easy mode; it is only passed to GenerateColumns in the Advanced
            // branch.
            SortableGroup groupForApps = null;
            if (mMode == Mode.Easy)
                groupWithAllDetails = 
                    new SortableGroup("VmId", ListSortDirection.Descending, 
                                        new List<ItemsControl> { VmThumbnailStack });
            else
            {
                // The thumbnail stack and both VM detail lists share one group, so sorting from a
                // VM column header re-sorts all three controls together by the chosen property.
                groupWithAllDetails = 
                    new SortableGroup ("VmId", ListSortDirection.Descending, 
                                        new List<ItemsControl> { 
                                                VmThumbnailStack, 
                                                VmDetailsActivity, 
                                                VmDetailsMemory});
                groupForApps = 
                    new SortableGroup("AppId", ListSortDirection.Descending, 
                                        new List<ItemsControl> { 
                                                AppDetailsGeneral});
            }

            // Always display VMs in the easy mode. 
            VmThumbnailStack.Visibility = Visibility.Visible;
            // Detail panes start collapsed even in Advanced mode; the user reveals them with the
            // Ctrl shortcuts.
            AppDetailsGeneral.Visibility = Visibility.Collapsed;
            VmDetailsActivity.Visibility = Visibility.Collapsed;
            VmDetailsMemory.Visibility = Visibility.Collapsed;

            // Hide basic status bar details for OEM product, show extra status bar details only in Normal mode
            ShowBasicStatusBarDetails(!isOemProduct);
            // Turned on later by ToggleExtendedModeAndAdjustSize whenever a detail pane becomes
            // visible.
            ShowExtraStatusBarDetails(false);

            // create column headers with annotations, for detail views
            if (mMode == Mode.Advanced)
            {
                // All three grids take the same header style from the window resources; app
                // columns sort through groupForApps, and VM columns through the shared VM group.
                AppDetailsGeneral.View = GenerateColumns((Style)Resources["LeftAlignHeader"],
                                                         groupForApps, AppDetail.ColumnDescriptions());
                VmDetailsActivity.View = GenerateColumns((Style)Resources["LeftAlignHeader"],
                                                         groupWithAllDetails, VmDetail.ActivityColumnDescriptions());
                VmDetailsMemory.View = GenerateColumns((Style)Resources["LeftAlignHeader"],
                                                         groupWithAllDetails, VmDetail.MemoryColumnDescriptions());

                // Binds the Ctrl+ key to a action
                BindActionToCtrlPlusKey(Key.P, ToggleVisibleAppActivity);
                BindActionToCtrlPlusKey(Key.N, ToggleVisibleVmActivity);
                BindActionToCtrlPlusKey(Key.M, ToggleVisibleVmMemory);
                BindActionToCtrlPlusKey(Key.K, ToggleVisibleThumbnailStack);
            }

            // start update thread
            mThread = new Thread(PollThreadLoop)
            {
                IsBackground = true
            };
            // As a background thread it cannot keep the process alive if the join in Closing times
            // out.
            mThread.Start();
        }

        private static RowDefinition StarRow()
        {
            return new RowDefinition
                {Height = new GridLength(1, GridUnitType.Star)};
        }

        private static RowDefinition PixelRow(double pixels)
        {
            return new RowDefinition
                {Height = new GridLength(pixels, GridUnitType.Pixel)};
        }

        /// <summary>
        /// Rebuilds the DetailPanes grid rows for the visible detail panes only. Each pane gets a
        /// star row, and a 5-pixel row sits between neighbours. Panes land on even rows: with three
        /// visible panes the rows are star, 5px, star, 5px, star, and the panes go to rows 0, 2 and
        /// 4. With none visible it returns early and leaves the previous rows in place.
        /// </summary>
        private void ResizeDetailPanes()
        {
            // Visible list is used to determine the number of
            // visible panes.
            var visibleList =
                mDetailPaneList.Where(el => el.Visibility == Visibility.Visible).ToArray();
            int paneCount = visibleList.Length;
            if (paneCount == 0)
                return;

            DetailPanes.RowDefinitions.Clear();
            int rowIndex = 0;
            foreach(var elem in visibleList)
            {
                DetailPanes.RowDefinitions.Add(StarRow());
                // Use a splitter only if we are not dealing with the last element
                if (rowIndex < (paneCount * 2 - 2))
                {
                    DetailPanes.RowDefinitions.Add(PixelRow(5));
                }
                elem.SetValue(Grid.RowProperty, rowIndex);
                rowIndex += 2;
            }
        }

        private void ShowBasicStatusBarDetails(bool show)
        {
            Visibility viewVisibility = Helpers.BoolToVisiblity(show);
            StatusDocuments.Visibility = viewVisibility;
            StatusPreviews.Visibility = viewVisibility;
            StatusWebsites.Visibility = viewVisibility;
        }

        private void ShowExtraStatusBarDetails(bool show)
        {
            Visibility viewVisibility = Helpers.BoolToVisiblity(show);
            StatusVMStates.Visibility = viewVisibility;
        }

        /// <summary>
        /// Anything not Collapsed (Visible or Hidden) becomes Collapsed, and Collapsed becomes
        /// Visible. Width limits are recomputed before snapping, so the corner checks use the new
        /// width.
        /// </summary>
        private void ToggleVisibility(UIElement elem)
        {
            elem.Visibility = Helpers.BoolToVisiblity(elem.Visibility == Visibility.Collapsed);
            ToggleExtendedModeAndAdjustSize();
            SnapToVisibleArea();
        }
        
        private void ToggleVisibleAppActivity()
        {
            ToggleVisibility(AppDetailsGeneral);
            ResizeDetailPanes();
        }

        private void ToggleVisibleVmActivity()
        {
            ToggleVisibility(VmDetailsActivity);
            ResizeDetailPanes();
        }

        private void ToggleVisibleVmMemory()
        {
            ToggleVisibility(VmDetailsMemory);
            ResizeDetailPanes();
        }

        /// <summary>
        /// The thumbnail stack is not in mDetailPaneList, so no row rebuild is needed here.
        /// </summary>
        private void ToggleVisibleThumbnailStack()
        {
            ToggleVisibility(VmThumbnailStack);
        }

        /// <summary>
        /// Both kinds shown: min 840, no max. Details only: min 420, no max. Otherwise the width is
        /// fixed at 420 by equal min and max. The extra status bar field follows whether any detail
        /// pane is visible.
        /// </summary>
        private void ToggleExtendedModeAndAdjustSize()
        {
            bool isThumbnailShown = mThumbnailPaneList.Any(elem => elem.Visibility == Visibility.Visible);
            bool isDetailsShown = mDetailPaneList.Any(elem => elem.Visibility == Visibility.Visible);

            if (isThumbnailShown && isDetailsShown)
            {
                MinWidth = kDefaultWidth * 2;
                ClearValue(MaxWidthProperty);
                ShowExtraStatusBarDetails(true);
            }
            else if (isDetailsShown)
            {
                MinWidth = kDefaultWidth;
                ClearValue(MaxWidthProperty);
                ShowExtraStatusBarDetails(true);
            }
            else
            {
                MinWidth = kDefaultWidth;
                MaxWidth = kDefaultWidth;
                ShowExtraStatusBarDetails(false);
            }

            // Clearing MaxWidth makes it infinite, so in those cases only the MinWidth test can
            // trigger the Normal-then-Maximized cycle that refits the window to the work area.
            if (WindowState == WindowState.Maximized)
            {
                // When the width is at or outside the new limits, the window
                // has to be resized to fit the work area again.
                if (Width <= MinWidth || Width >= MaxWidth)
                {
                    // maximize cycle - so we reconfigure the size again. 
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
            }
        }

        /// <summary>
        /// Screen.WorkingArea is in physical pixels, so the WPF point is scaled to device pixels
        /// first. At 150% scaling, a WPF x of 1000 becomes 1500. The fractional part is truncated
        /// by the int casts.
        /// </summary>
        private bool IsWpfPointOnScreen(System.Windows.Point pt, System.Windows.Forms.Screen screen)
        {
            System.Windows.Point realPixels = RealPixelsFromWpf(this, pt);
            return screen.WorkingArea.Contains((int)realPixels.X,
                                                (int)realPixels.Y);
        }

        /// <summary>
        /// True when the window's top-right corner lies inside the working area of any attached
        /// screen.
        /// </summary>
        private bool IsRightTopCornerOnAScreen()
        {
            var rightTopCorner = new System.Windows.Point(Left + Width, Top);
            return System.Windows.Forms.Screen
                                .AllScreens
                                .Any(screen => IsWpfPointOnScreen(rightTopCorner, screen));
        }

        private bool IsLeftTopCornerOnAScreen()
        {
            var leftTopCorner = new System.Windows.Point(Left, Top);
            return System.Windows.Forms.Screen
                                .AllScreens
                                .Any(screen => IsWpfPointOnScreen(leftTopCorner, screen));
        }

        /// <summary>
        /// Returns null when the top-left corner is on no screen's working area; SnapToVisibleArea
        /// handles that case.
        /// </summary>
        private System.Windows.Forms.Screen FindScreenWithLeftTopCorner()
        {
            var leftTopCorner = new System.Windows.Point(Left, Top);
            return System.Windows.Forms.Screen
                                .AllScreens
                                .FirstOrDefault(screen => IsWpfPointOnScreen(leftTopCorner, screen));
        }

        private System.Windows.Forms.Screen FindScreenWithRightTopCorner()
        {
            var rightTopCorner = new System.Windows.Point(Left + Width, Top);
            return System.Windows.Forms.Screen
                                .AllScreens
                                .FirstOrDefault(screen => IsWpfPointOnScreen(rightTopCorner, screen));
        }

        // To bring the status monitor on to the visible part of the desktop
        private void SnapToVisibleArea()
        {
            // Nothing to do when both top corners are already inside some working area.
            if (IsRightTopCornerOnAScreen() &&
                IsLeftTopCornerOnAScreen())
                return;

            // Try to put it into the left work area,
            if (!IsRightTopCornerOnAScreen())
            {
                System.Windows.Forms.Screen leftScreen = FindScreenWithLeftTopCorner();
                // When neither corner is on a screen, the window is first reset to its default
                // spot and the primary screen is used.
                if (leftScreen == null)
                {
                    SetDefaultWindowPosition();
                    leftScreen = System.Windows.Forms.Screen.PrimaryScreen;
                }

                // Only the X coordinate of the converted point is used below, so this y value only
                // feeds the conversion.
                System.Windows.Point realLeftTop = RealPixelsToWpf(this, new System.Windows.Point(0, Top));
                double top = realLeftTop.Y;

                // Find the right end of the work area and place the window on it
                var right = RealPixelsToWpf(this,
                                              new System.Windows.Point(leftScreen.WorkingArea.Right, top));
                
                // Makes the window's right edge flush with the right edge of that screen's working
                // area. The second check below runs afterwards against this new position.
                Left = right.X - Width;
            }

            // otherwise put it in the rightmost work area,
            if (!IsLeftTopCornerOnAScreen())
            {
                System.Windows.Forms.Screen rightScreen = FindScreenWithRightTopCorner();
                if (rightScreen == null)
                {
                    SetDefaultWindowPosition();
                    rightScreen = System.Windows.Forms.Screen.PrimaryScreen;
                }

                System.Windows.Point realLeftTop = RealPixelsToWpf(this, new System.Windows.Point(0, Top));
                double top = realLeftTop.Y;

                // Find the left end of the work area and place the window on it
                var left = RealPixelsToWpf(this,
                                             new System.Windows.Point(rightScreen.WorkingArea.Left, top));

                // Makes the window's left edge flush with the left edge of the working area that
                // holds its top-right corner.
                Left = left.X;
            }
        }

        // move the window to the right side of the screen, and resize to 80% of the height.
        private void SetDefaultWindowPosition()
        {
            // start with right client area border
            double primaryAreaRight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Right;
            // All three values are physical pixels from WinForms; they are converted to WPF units
            // below before being assigned.
            double primaryAreaHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
            double primaryAreaTop = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Top;

            // Calculate the height and offset
            System.Windows.Point yTop = RealPixelsToWpf(this, new System.Windows.Point(primaryAreaRight, primaryAreaTop + (primaryAreaHeight * 0.1)));
            // With a primary working area at top 0, height 1000 and right 1920 at 100% scaling,
            // yTop is (1920, 100) and yBottom is (1920, 900). The window then gets Left = 1920 -
            // Width, Top = 100 and Height = 800.
            System.Windows.Point yBottom = RealPixelsToWpf(this, new System.Windows.Point(primaryAreaRight, primaryAreaTop + (primaryAreaHeight * 0.9)));

            // Place the window to the edge
            Left = yTop.X - Width;
            Top = yTop.Y;

            // Adjust the height to only 80% of primary area
            Height = yBottom.Y - yTop.Y;
        }

        // allow scroll wheel to the child scroll viewer
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            if(scrollViewer != null)
            {
                // Each wheel notch pages the viewer up or down rather than scrolling by lines.
                // Handled stops the default wheel scrolling from also running.
                if (e.Delta > 0)
                {
                    scrollViewer.PageUp();
                }
                else
                {
                    scrollViewer.PageDown();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// PresentationSource.FromVisual returns null until the window has been shown, so these
        /// conversions are only usable from Loaded onward.
        /// </summary>
        private static System.Windows.Point RealPixelsToWpf(Window w, System.Windows.Point p)
        {
            PresentationSource source = PresentationSource.FromVisual(w);
            return source.CompositionTarget.TransformFromDevice.Transform(p);
        }

        private static System.Windows.Point RealPixelsFromWpf(Window w, System.Windows.Point p)
        {
            PresentationSource source = PresentationSource.FromVisual(w);
            return source.CompositionTarget.TransformToDevice.Transform(p);
        }

        private void MainAppWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The window log is configured here rather than at construction, after the window has
            // loaded.
            mLog.Enabled = StatusMonitorLogEnabled();
            mLog.Initialize();

            // Make sure the Log library stuff is initialized.  Since it is
            // multiple initialization safe, do it at any point you need it.
            Log.InitLoggingDefaults();

            CheckHighContrastMode();

            // Sets the min and max width for the initial pane visibility before
            // SetDefaultWindowPosition moves the window from its off-screen start to the primary
            // screen's right edge.
            ToggleExtendedModeAndAdjustSize();
            SetDefaultWindowPosition();

            mLog.Event_(String.Format("Status monitor main window loaded. x={0},y={1},w={2},h={3}",
                                    Left, Top, Width, Height));
            Utils.BringToFront(this);
        }

        private void MainAppWindow_Closing(object sender, CancelEventArgs e)
        {
            mLog.Event_("Window closing");

            // Signalling first stops new stats requests and new Dispatcher posts before the
            // service is torn down below.
            mStopThread.Set();
            // Waits at most five seconds. On timeout it only logs, and the background thread will
            // not hold the process open.
            if (mThread.Join(TimeSpan.FromSeconds(5)))
            {
                mLog.Event_("Update thread joined");
            }
            else
            {
                mLog.Event_("Timeout waiting for Update thread");
            }

            // This will block until all the worker threads are exited
            // If it is done in a thread (which needs to call Dispatcher),
            // Exception on bad response from the poll thread can be triggered. 
            mDeviceService.StopAll();
        }
        
        bool StatusMonitorLogEnabled()
        {
            // Logging is on unless the suppress property is true.
            return !ValneMex.CppLibs.GetPropertyBoolean("Log.SuppressStatusMonitor");
        }

        bool HasActiveDebugKey()
        {
            var licenseInfo = ValneMex.CppLibs.GetLicenseInformation();
            return licenseInfo.DeveloperKeyLicensed;
        }

        /// <summary>
        /// The mode falls back to Easy when there is no developer key, or when the integer is not a
        /// defined Mode value. For example, 2 gives Easy and 1 gives Advanced.
        /// </summary>
        void InitializeMode()
        {
            // Only developer mode can use the advanced view.
            if (!HasActiveDebugKey())
            {
                mMode = Mode.Easy;
                return;
            }

            int uiMode = ValneMex.CppLibs.GetPropertyInteger("StatusMonitor.DebugMode");
            mMode = Enum.IsDefined(typeof(Mode), uiMode) ? 
                        (Mode) uiMode : Mode.Easy;
        }

        void CheckHighContrastMode()
        {
            if (!ValneMex.HighContrastHelper.IsHighContrastMode())
            {
                return;
            }

            ValneMex.HighContrastHelper.SetHighContrastAppearance(Application.Current.Resources);
        }

        /// <summary>
        /// Builds one GridView column per ColumnDesc. Each header gets the given style and an
        /// optional tooltip, and its Tag holds the property path. The header's click is routed to
        /// the group's sort handler. Cells bind to that same path, format numbers with thousands
        /// separators (12345 shows as "12,345" in an English culture), and show "n/a" when the
        /// binding cannot produce a value.
        /// </summary>
        static GridView GenerateColumns(Style headerStyle, SortableGroup group, IEnumerable<ColumnDesc> descs)
        {
            GridView v = new GridView();
            foreach (ColumnDesc desc in descs)
            {
                GridViewColumnHeader columnHeader = new GridViewColumnHeader
                {
                    Content = desc.Header,
                    Style = headerStyle
                };

                if (desc.ToolTipContent.Length > 0)
                {
                    columnHeader.ToolTip = new ToolTip { Content = desc.ToolTipContent };
                }

                columnHeader.Tag = desc.Tag; // data binding name

                columnHeader.AddHandler(ButtonBase.ClickEvent,
                                        new RoutedEventHandler(group.SortOnColumnClicked));

                Binding binding = new Binding(desc.Tag) 
                {
                    // Could say '---' for missing info, but this will say why the information isn't there. 
                    FallbackValue = "n/a",

                    // Create a comma formatted number
                    StringFormat = "{0:n0}"
                };

                GridViewColumn column = new GridViewColumn()
                {
                    DisplayMemberBinding = binding,
                    Header = columnHeader
                };
                v.Columns.Add(column);
            }
            return v;
        }

        /// <summary>
        /// Runs on mThread. The do-while updates once immediately, then waits up to one second.
        /// WaitOne returns true as soon as mStopThread is set, which ends the loop. The inner catch
        /// keeps polling after a failed update; the outer catch only sees failures outside it.
        /// </summary>
        void PollThreadLoop()
        {
            int pollIteration = 0;
            int perfWarnings = 0;
            int pollPeriod = kPollDebugPeriod / kPollSleepMs;

            mThreadLog.Enabled = StatusMonitorLogEnabled();
            mThreadLog.Initialize();
            mThreadLog.Event_("Starting update thread");
            try
            {
                do
                {
                    try
                    {
                        // True on iteration 0 and every 180th iteration after that, which raises
                        // the log level of UpdateGUIContent's messages and triggers the
                        // performance check.
                        bool logDetails = ((pollIteration % pollPeriod) == 0);

                        DateTime updateStartTime = DateTime.Now;
                        UpdateGUIContent(logDetails);
                        double updateRowsMs =
                            DateTime.Now.Subtract(updateStartTime).TotalMilliseconds;

                        // At most three warnings are logged between resets. If updates are slow on
                        // iterations 10 to 20, warnings appear for 10, 11 and 12, then nothing
                        // until iteration 180 resets the count. A slow update on a detail
                        // iteration logs a warning instead of the performance check.
                        if (updateRowsMs > kPollPerfMaxMs)
                        {
                            if (perfWarnings < kPollPerfWarnings)
                            {
                                ++perfWarnings;
                                mThreadLog.Warn("Performance warning. Update rows took: " + updateRowsMs);
                            }
                        }
                        else if (logDetails)
                        {
                            mThreadLog.Info("Performance check. Update rows took: " + updateRowsMs);
                        }

                        if (logDetails)
                        {
                            // we've displayed all the warnings already, 
                            // count up the warnings until next time we need
                            perfWarnings = 0;
                        }
                    }
                    catch (Exception e)
                    {
                        mThreadLog.Error("Exception while updating rows: " + e);
                    }

                    // Counted even when the update threw, so the detail logging period stays on
                    // schedule.
                    ++pollIteration;
                } while (!mStopThread.WaitOne(kPollSleepMs));
            }
            catch (Exception e)
            {
                mThreadLog.Error("Uncaught exception in update thread - quitting. Detail: " + e);
            }

            mThreadLog.Event_("Finishing update thread");
        }

        /// <summary>
        /// Runs on the poll thread. It fetches stats, returns on null or on a stop request, builds
        /// the new details off the UI thread, then posts them only if the previous post has
        /// completed. A skipped update has still paid for the fetch and the processing.
        /// </summary>
        void UpdateGUIContent(bool logDetails)
        {
            Log.Level logLevel = logDetails ? 
                                    Log.Level.INFO : 
                                    Log.Level.VERBOSE;

            mThreadLog.LogAt(logLevel, "Update GUI started");

            // Both flags are false in Easy mode and true in Advanced mode; they are passed to the
            // stats request.
            bool keepVmInfo = (mMode != Mode.Easy);
            bool keepAppInfo = (mMode != Mode.Easy);

            ValneMex.BrApplicationStats stats =
                mDeviceService.BrGetApplicationStats(true /*bPid*/, keepVmInfo, keepAppInfo);
            if (stats == null)
            {
                mThreadLog.LogAt(logLevel, "Could not fetch application stats from device service");
                return;
            }

            mThreadLog.LogAt(logLevel,
                 "GetApplicationStats: " +
                 String.Format("VMs Created: {0}, ", stats.MicroVMStatistics.VMsCreated) +
                 String.Format("VM count: {0}, ", stats.VMInfoList.Count) +
                 String.Format("App count: {0}", stats.AppInfoList.Count)
                 );

            // Checked after the fetch, which may be slow, so that a window that is closing gets no
            // further UI work posted.
            if (mStopThread.WaitOne(0))
            {
                return;
            }

            mThreadLog.LogAt(logLevel, "Processing VM and App details...");

            OverallStat nextOverallStat;
            IEnumerable<VmDetail> nextVmsWithApps;
            IEnumerable<AppDetail> nextApps;

            {
                bool keepVmActivity = (mMode != Mode.Easy);
                nextApps = AppDetail.ProcessAppDetails(stats.AppInfoList);
                nextVmsWithApps = VmDetail.ProcessVmDetails(stats.VMInfoList, nextApps, keepVmActivity);
                nextOverallStat = new OverallStat(nextVmsWithApps);
            }

            mThreadLog.LogAt(logLevel,
                            string.Format("Browser uVMs: {0}, Doc uVMs: {1}, Preview uVMs: {2}, Total uVMs: {3}", 
                                            nextOverallStat.mVmsKindBrowser, 
                                            nextOverallStat.mVmsKindDocument, 
                                            nextOverallStat.mVmsKindPreview, 
                                            nextOverallStat.mVmsTotal));

            // A zero-timeout WaitOne takes the signal if it is free. Otherwise this snapshot is
            // dropped and the next poll, about a second later, tries again.
            if (!mUpdateComplete.WaitOne(0))
            {
                mThreadLog.LogAt(logLevel,
                                "Aborting Update GUI since previous update is not complete");
                return;
            }

            // BeginInvoke returns at once; the lambda runs later on the UI thread using the
            // captured next* values.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    mVmDetails.UpdateAll(nextVmsWithApps);
                    mAppDetails.UpdateAll(nextApps);

                    // Create a stats header which says what the status bar is showing
                    // VM Count just shows number of in use microVMs (not including free pool)
                    StatusVMs.Text = string.Format("{0} {1}",
                                            BellaLia.Properties.Resources.CountMicroVMs,
                                            nextOverallStat.mVmsKindInUse);
                    StatusDocuments.Text =
                        string.Format("{0} {1}", 
                                            BellaLia.Properties.Resources.CountDocuments,
                                            nextOverallStat.mVmsKindDocument);
                    StatusPreviews.Text =
                        string.Format("{0} {1}", 
                                            BellaLia.Properties.Resources.CountPreviews,
                                            nextOverallStat.mVmsKindPreview);
                    StatusWebsites.Text =
                        string.Format("{0} {1}", 
                                            BellaLia.Properties.Resources.CountWebsites,
                                            nextOverallStat.mVmsKindBrowser);
                    // StatusVMStates is only filled in Advanced mode; in Easy mode that field is
                    // never made visible.
                    if (mMode != Mode.Easy)
                    {
                        StatusVMStates.Text = nextOverallStat.VmStateSummary();
                    }
                }
                catch (Exception e)
                {
                    mLog.Error("Exception while invoking UI update: " + e);
                }
                // Set outside the try, so an exception during the UI update still lets later
                // updates through.
                mUpdateComplete.Set();
            }));

            // Logged once the work is posted or skipped, not when the UI has actually been
            // updated.
            mThreadLog.LogAt(logLevel, "Update GUI finished");
        }

        // Workaround for a context menu on an item template:
        // WPF makes it hard to access the parent control in xaml proper
        private void Vm_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A context menu is not in the item's visual tree, so it is given the item's
            // DataContext for CreateLavaTrace_Click to read. The menu is then suppressed unless
            // both trace properties are true.
            var source = sender as StackPanel;
            if (source != null && source.ContextMenu != null)
                source.ContextMenu.DataContext = source.DataContext;
            if (!ValneMex.CppLibs.GetPropertyBoolean("LAVA.Enabled") ||
                !ValneMex.CppLibs.GetPropertyBoolean("StatusMonitor.AllowLAVATrace"))
                e.Handled = true;      // disable context menu when LAVA tracing is not allowed
        }

        private void CreateLavaTrace_Click(object sender, RoutedEventArgs e)
        {
            // 2-step indirection to the original data context
            // Control -> ContextMenu -> MenuItem -> ContextMenu >DataContext> Control
            var cm = ((MenuItem)sender).Parent as ContextMenu;
            if (cm == null)
                return;

            VmDetail vmd = cm.DataContext as VmDetail;
            // A menu whose context is not a VmDetail does nothing.
            if (vmd == null)
                return;

            Int32 vid = (Int32)vmd.VmId;
            mLog.Event_("User requested trace for " + vid);
            mDeviceService.BrCreateLavaTrace(vid);
        }
        private void BindActionToCtrlPlusKey(Key key, Action action)
        {
            // A window-level binding, so the shortcut works wherever focus is inside this window;
            // CommandForAction always allows execution.
            InputBindings.Add(new KeyBinding(new CommandForAction(action),
                                             new KeyGesture(key, ModifierKeys.Control)));
        }
    }
}
