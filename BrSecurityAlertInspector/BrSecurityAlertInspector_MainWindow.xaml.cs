/*
 * Loads the security alert file named on the command line, shows its alert fields in the header,
 * and draws its events as a timeline graph of boxes and arrows on a WPF Canvas. The constructor
 * loads the file plus its events and edges, and the Loaded handler calls Layout. Layout filters
 * mEventsOriginal by the checkboxes into mEvents, turns timestamps into X and stacks events into
 * rows with Occupy, then draws time dividers, then edges, then event boxes. Filter clicks rerun
 * Layout. Clicks on a box and selections in the list both go through SelectNode, which uses
 * mIgnoreSelect to keep the list from calling back into itself. Export writes URLs and hash rows
 * from the unfiltered list to a CSV file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Xml.Serialization;
using ElbeNix;
using Bralara;
using ValneMex;

namespace BrSecurityAlertInspector
{
    /// <summary>
    /// Interaction logic for BrSecurityAlertInspector_MainWindow.xaml
    /// </summary>
    public partial class BrSecurityAlertInspector_MainWindow : Window
    {
        #region Fields

        #region Data
        /// <summary>
        /// Alert-level properties. The constructor reads them for the header fields, and Export
        /// reads the URLs.
        /// </summary>
        SecurityFile mSecurityFile;
        /// <summary>
        /// Full event list as loaded. FilterNodes always starts from it, so rechecking a box brings
        /// events back, and Export uses it, so exports ignore the filters.
        /// </summary>
        List<Event> mEventsOriginal;
        /// <summary>
        /// Current filtered list. Indices into it are what mIdToNodeMap stores and what EventList
        /// shows, so a list index and a node index name the same event.
        /// </summary>
        List<Event> mEvents;
        /// <summary>
        /// All edges as loaded. Layout skips edges whose endpoints were filtered out.
        /// </summary>
        List<Edge> mEdges;
        #endregion

        #region UI Constants
        /// <summary>
        /// Layout gives each event kNodeWidth of width up to this cap, so 5 events get 1000 px and
        /// 15 events would get 3000 px, capped to 2000.
        /// </summary>
        const double kCanvasMaxWidth = 2000;    // Maximum width to go across
        const double kNodeWidth = 200;          // Horizontal Distance between nodes (behaviors)
        const double kNodeHeight = 70;          // Vertical Distance between nodes

        /// <summary>
        /// The spacing constants leave 10 px horizontally and 18 px vertically between neighbouring
        /// boxes.
        /// </summary>
        const double kNodeWidthActual = 190;    // Actual node width
        const double kNodeHeightActual = 52;    // Actual node heigt

        const double kMessageWidth = 300;       // Width for "no events" message
        const double kMessageHeight = 50;       // Height for "no events" message
        #endregion

        #region Timeline
        /// <summary>
        /// Set in Layout as the event time span divided by mCanvasWidth, in the same units as
        /// Event.Timestamp. PlotTimeDivider treats these units as ticks.
        /// </summary>
        double mTimePerPixel = 0;               // Seconds per pixel
        double mTimeTotal = 0;                  // Total time in the timeframe
        double mTimeBegin = 0;                  // Time corresponding to canvas left edge
        double mTimeEnd = 0;                    // Time corresponding to canvas right edge
        /// <summary>
        /// Starts at one second in ticks. It is a field, so the halving and doubling done in
        /// PlotTimeLine carry over into the next Layout, which renormalizes it.
        /// </summary>
        double mTimePerDivider = TimeSpan.TicksPerSecond;      // Time between divider lines. Can change when zooming.

        /// <summary>
        /// Keys are row offsets from the centre row, tried by Occupy in the order 0, 1, -1, 2, -2
        /// and so on.
        /// </summary>
        Dictionary<int, double> mOccupiedMap;   // Occupied vertical space along horizontal line. The value is X beyond which it's free.
        Dictionary<string, int> mIdToNodeMap;   // From node id to node index

        double mCanvasWidth = kCanvasMaxWidth;  // The horizontal range for now
        double mCanvasHeight = 1000;            // The vertical range for now
        LinearGradientBrush mDefaultGradient = Helpers.BrushFromHexRGB("#f8f8f8", "#e5e5e5", 90);
        LinearGradientBrush mDefaultDarkerGradient = Helpers.BrushFromHexRGB("#DCEBFC", "#C2DBFC", 90);
        SolidColorBrush mTimelineColor = Helpers.BrushFromHexRGB("#d6d3d3");
        SolidColorBrush mLineColor = Helpers.BrushFromHexRGB("#dab2b2");
        #endregion

        #region Other
        Canvas mCanvas;
        /// <summary>
        /// Set while SelectNode changes EventList.SelectedIndex, so that EventList_Selected returns
        /// at once if the change raises it, instead of calling SelectNode again.
        /// </summary>
        bool mIgnoreSelect;		// Don't do node selection if we selected a node from the list
        #endregion

        #endregion Fields

        #region Developer Functions

        /// <summary>
        /// Needs the file name as the first command-line argument and exits if it is missing or
        /// fails to load. It then adjusts the first event, which is treated as the graph root, and
        /// fills the header text blocks.
        /// </summary>
        public BrSecurityAlertInspector_MainWindow()
        {
            InitializeComponent();

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program path, so a file name needs at least two entries.
            if (args.Length < 2)
            {
                Utils.LogMsg("No filename specified");
                Environment.Exit(0);
            }
            // The name is resolved inside a fixed folder under the local application data folder.
            // If args[1] is an absolute path, Path.Combine returns it unchanged.
            string filename = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Bralara\vSentry\BrMVData\Security\Events"), args[1]);
            try
            {
                if (!System.IO.File.Exists(filename))
                {
                    // Throwing here sends a missing file through the same catch that shows the
                    // failure message and exits.
                    throw new Exception("File not found");
                }
                mSecurityFile = SecurityFile.Load(filename);
                var doc = SecurityFile.GetXmlDocument(filename);
                // Events and edges come from the raw XML document rather than from the
                // SecurityFile object.
                mEvents = Event.Load(doc);
                mEdges = Edge.Load(doc);
            }
            catch (Exception e)
            {
                Utils.LogMsg("Load failed: " + e);

                MessageBox.Show(string.Format("{0} {1}", Properties.Resources.FailedToLoad, filename), ValneMex.Properties.Resources.GenericTitle);
                Environment.Exit(0);
            }

            // Layout takes mTimeBegin from the first event. Copying the second event's timestamp
            // makes the timeline start at that event, and the root is drawn at X = 0 regardless.
            if (mEvents.Count > 1)
            {
                mEvents[0].Timestamp = mEvents[1].Timestamp;
            }
            else if (mEvents.Count > 0)
            {
                // With a single event there is no second timestamp, so the file's sort time is
                // used.
                mEvents[0].Timestamp = mSecurityFile.TimeSort;  // We must have set this from the file properties earlier
            }

            if (mEvents.Count > 0)
            {
                // The root box shows the alert itself. Replace rewrites the ElbeNix part of each
                // image path to BrSecurityAlertInspector before PlotEvent and SetStatusBar build
                // relative Uris from it.
                mEvents[0].Title = mSecurityFile.AlertDisplay;
                mEvents[0].Icon = mSecurityFile.AlertImageSourceLarge.Replace("ElbeNix", "BrSecurityAlertInspector");
                mEvents[0].IconSmall = mSecurityFile.AlertImageSource.Replace("ElbeNix", "BrSecurityAlertInspector");
            }

            Alert.Text = mSecurityFile.AlertDisplay;
            AlertDesc.Text = mSecurityFile.AlertDescription;
            AlertSeverity.Text = mSecurityFile.SeverityDisplay;
            AlertResponse.Text = mSecurityFile.Response;
            AlertAction.Text = mSecurityFile.ActionSet;

            var resource = "";
            // Priority is executable path, then document path, then every URL on its own line. An
            // empty URL list leaves the field blank.
            if (!String.IsNullOrEmpty(mSecurityFile.ExeFilePath))
            {
                resource = mSecurityFile.ExeFilePath;
            }
            else if (!String.IsNullOrEmpty(mSecurityFile.DocFilePath))
            {
                resource = mSecurityFile.DocFilePath;
            }
            else
            {
                resource = String.Join("\n", mSecurityFile.Urls.ToArray());
            }

            AlertResources.Text = resource;

            // This is the same list reference, not a copy. Layout later assigns a new filtered
            // list to mEvents, so this one keeps every loaded event.
            mEventsOriginal = mEvents;  // For filtering
        }

        /// <summary>
        /// Layout reads checkbox state and scroll extents, and it first runs here once the window
        /// has loaded.
        /// </summary>
        private void MainAppWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CheckHighContrastMode();
            Layout();
            Utils.BringToFront(this);
        }

        private void CheckHighContrastMode()
        {
            if (HighContrastHelper.IsHighContrastMode())
            {
                HighContrastHelper.SetHighContrastAppearance(Application.Current.Resources);
            }
        }

        /// <summary>
        /// Returns the first row offset that is free at x and reserves it up to x + kNodeWidth. i
        /// maps to offsets 0→0, 1→1, 2→-1, 3→2, 4→-2, so rows fill outward from the centre. With
        /// center false the search starts at i = 1, so row 0 is kept for events that have outgoing
        /// edges. Example: three such events at X 0, 50 and 100 land on rows 0, 1 and -1, because
        /// row 0 stays taken until 200.
        /// </summary>
        private int Occupy(double x, bool center)
        {
            int i = center ? 0 : 1;
            do
            {
                int j = ((i + 1) / 2);
                if ((i & 1) == 0)
                {
                    j = -j;
                }
                // The comparison is strict, so a row that frees up exactly at x still counts as
                // taken.
                if (!mOccupiedMap.ContainsKey(j) || mOccupiedMap[j] < x)
                {
                    mOccupiedMap[j] = x + kNodeWidth;
                    return j;
                }
                ++i;
            }
            while (i < 1000);

            // Reached only after 1000 offsets (±500 rows) are busy, in which case the event falls
            // back onto row 0.
            return 0;
        }

        /// <summary>
        /// Builds a new canvas on each call, so repeated filter clicks never stack old drawings.
        /// </summary>
        private void Layout()
        {
            mCanvas = new Canvas();

            // FilterNodes always keeps the first event, so this branch is skipped only when the
            // file held no events.
            mEvents = FilterNodes();
            if (mEvents.Count > 0)
            {
                // Create a list of occupied vertical spaces, which holds the X coord beyond which there's no 'occupied' node.
                // If the actual node is somehow needed later on, make this {value,Node} tuple.
                mOccupiedMap = new Dictionary<int, double>();
                // Maps an event id to its index in the filtered mEvents. If two events share an
                // id, the later index wins.
                mIdToNodeMap = new Dictionary<string, int>();

                // Size the canvas
                mCanvasWidth = mEvents.Count * kNodeWidth;
                // Example: 8 events give 1600 px, and 12 give 2400 px, which is clamped to 2000.
                if (mCanvasWidth > kCanvasMaxWidth)
                {
                    mCanvasWidth = kCanvasMaxWidth;
                }

                // Calculate timedelta for X coordinate and other timeline stuff
                mTimeBegin = mEvents[0].Timestamp;
                mTimeEnd = mEvents[mEvents.Count - 1].Timestamp;
                mTimeTotal = mTimeEnd - mTimeBegin;
                mTimePerPixel = mTimeTotal / mCanvasWidth;
                // Pads the time range by one node width on the left. Example: a 1e8-tick span on a
                // 1000 px canvas gives 1e5 ticks per pixel. mTimeBegin then moves back 2e7 ticks,
                // so the earliest event maps to X = 200 and the latest to X = 1200. A zero span
                // leaves mTimePerPixel at 0, and every X becomes 0.
                mTimeTotal += (mTimePerPixel * kNodeWidth);
                mTimeBegin -= (mTimePerPixel * kNodeWidth);

                // Calcuate new X
                for (int i = 0; i < mEvents.Count; ++i)
                {
                    Event n = mEvents[i];
                    // Event objects survive between Layout calls, so the counts are reset before
                    // being counted again.
                    n.InEdges = 0;
                    n.OutEdges = 0;
                    mIdToNodeMap[n.Id] = i;
                }
                 
                foreach (Edge e in mEdges)
                {
                    // Only edges touching visible events are counted. An event with outgoing edges
                    // is offered the centre row in Occupy.
                    if (mIdToNodeMap.ContainsKey(e.From))
                    {
                        mEvents[mIdToNodeMap[e.From]].OutEdges++;
                    }
                    if (mIdToNodeMap.ContainsKey(e.To))
                    {
                        mEvents[mIdToNodeMap[e.To]].InEdges++;
                    }
                }

                // Calcuate the min and max illegal Y values so we
                // can flip the y coordinates vertically to minimize them
                double minIllegalYValue = 0;
                // These track the lowest and highest row offsets handed out, which set the canvas
                // height.
                double maxIllegalYValue = 0;

                // Calculate new Y
                for (int i = 0; i < mEvents.Count; ++i)
                {
                    Event n = mEvents[i];
                    // X is a pixel offset from the padded mTimeBegin.
                    n.X = TimeToX(n.Timestamp);
                    if (i == 0)
                    {
                        n.X = 0;    // The root is as much on the left as can be
                    }

                    // NOTE:
                    // n.X is intended to go into xmin, not n.X+kNodeWidth which would put it into xmax
                    // xmin is the earliest this node could possibly be, and xmax represents a range that can be overlapped.
                    // It just so happens that for the purpose of avoiding overlaps, these are equivalent.
                    double y = Occupy(n.X, (n.OutEdges > 0));
                    // Occupy gets n.X as the left edge and offers the centre row only when the
                    // event has outgoing edges.
                    if (y > maxIllegalYValue)
                    {
                        maxIllegalYValue = y;
                    }
                    if (y < minIllegalYValue)
                    {
                        minIllegalYValue = y;
                    }
                    n.Y = y;
                }

                // Calculate canvas height
                mCanvasHeight = ((maxIllegalYValue - minIllegalYValue) + 2) * kNodeHeight;
                // Example: rows -1 to 2 give (3 + 2) × 70 = 350, which is raised to the 400 px
                // minimum.
                if (mCanvasHeight < 400)
                {
                    mCanvasHeight = 400;
                }

                // Adjust heights about one node off, so we flip them properly and make them equal on both ends
                foreach (Event n in mEvents)
                {
                    // Row r maps to H/2 + (r - 0.4) × 70. With H = 400, row 0 lands at 172, so its
                    // 52 px box spans 172–224 around the middle. Row 1 lands at 242 and row -1 at
                    // 102.
                    n.Y = (mCanvasHeight / 2) + ((n.Y - 1 + 0.6) * kNodeHeight);
                }

                mCanvas.HorizontalAlignment = HorizontalAlignment.Left;
                mCanvas.VerticalAlignment = VerticalAlignment.Top;
                // The latest event sits at X = mCanvasWidth + kNodeWidth after the left padding,
                // so a further kNodeWidthActual is added to fit its box.
                mCanvas.Width = mCanvasWidth + kNodeWidth + kNodeWidthActual;
                mCanvas.Height = mCanvasHeight;

                // Detaches the old canvas before this one is filled and attached below.
                EventGraphScroll.Content = null;

                PlotTimeLine();

                // Edges first, then nodes, so nodes are always on top
                foreach (Edge e in mEdges)
                {
                    // Both endpoints must have survived filtering. Otherwise the edge is not
                    // drawn.
                    if (mIdToNodeMap.ContainsKey(e.From) && mIdToNodeMap.ContainsKey(e.To))
                    {
                        PlotEdge(mEvents[mIdToNodeMap[e.From]], mEvents[mIdToNodeMap[e.To]], e.IsDirected, e.IsDashed);
                    }
                }

                foreach (Event n in mEvents)
                {
                    PlotEvent(n);
                }
            }
            else
            {
                // With no events to draw, the canvas holds only this message box.
                Border box = new Border()
                {
                    Margin = new Thickness(kMessageHeight),
                    Width = kMessageWidth,
                    Height = kMessageHeight,
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Brushes.Gray,
                    Background = mDefaultGradient
                };
                TextBlock text = new TextBlock()
                {
                    Text = Properties.Resources.NoLavaEvents,
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                box.Child = text;
                mCanvas.Children.Add(box);
            }

            EventGraphScroll.Content = mCanvas;
            // UpdateLayout brings ScrollableHeight up to date so the scroll lands on the middle,
            // where row 0 is drawn.
            EventGraphScroll.UpdateLayout();
            EventGraphScroll.ScrollToVerticalOffset(EventGraphScroll.ScrollableHeight / 2);

            // The list shows the filtered events, so its indices match the node indices used in
            // SelectNode.
            EventList.ItemsSource = mEvents;    // listView binding, refreshed now
        }

        /// <summary>
        /// Converts a time to a pixel offset from mTimeBegin. Example: with mTimeBegin 0 and 1e5
        /// ticks per pixel, time 3e7 maps to X = 300. A zero scale sends every time to 0.
        /// </summary>
        private double TimeToX(double t)
        {
            if (mTimePerPixel != 0)
            {
                return (t - mTimeBegin) / mTimePerPixel;
            }
            else
            {
                return 0;
            }
        }

        // Puts vertical lines representing the time of the event every x seconds
        private void PlotTimeLine()
        {
            // The loops settle on the halving or doubling of the current step for which
            // mCanvasWidth × step first reaches 100 × mTimeTotal, about one divider per 100 px.
            // Example: 1000 px and 1e8 ticks already meet this with one second (1e7 ticks), so
            // neither loop runs.
            if ((mTimeTotal != 0) && (mTimePerDivider != 0))
            {
                // Scale divider time resolution when zooming
                while (mCanvasWidth * mTimePerDivider > 100 * mTimeTotal)
                {
                    mTimePerDivider /= 2;
                }
                while (mCanvasWidth * mTimePerDivider < 100 * mTimeTotal)
                {
                    mTimePerDivider *= 2;
                }
            }
            // mTimeBegin + t0 undoes the left padding, so the first divider sits at the earliest
            // event's X and its label reads 0s.
            double t0 = (mTimePerPixel * kNodeWidth);   // This is the time offset for the first New Message, it's otherwise the same as time begin being shown
            double t = mTimeBegin + t0;
            // A zero-length timeline gets no dividers.
            if (mTimeTotal == 0)
            {
                return;
            }
            double x;
            do
            {
                x = TimeToX(t);
                // Dividers left of the canvas or far past its right edge are skipped, but t keeps
                // stepping.
                if (x >= 0 && x <= mCanvasWidth + 400)
                {
                    PlotTimeDivider(x, t-(mTimeBegin+t0));
                }

                t += mTimePerDivider;
            }
            while (x < mCanvasWidth + kNodeWidth && mTimePerDivider > 0);
        }

        // Puts the timestamp for the user to see
        private void PlotTimeDivider(double x, double t)
        {
            // Draws a full-height line at x, with the same label at the top and 16 px above the
            // bottom.
            Line c = new Line()
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = mCanvasHeight,
                Stroke = mTimelineColor,
                StrokeThickness = 1,
            };
            mCanvas.Children.Add(c);

            TextBlock tb = new TextBlock()
            {
                Margin = new Thickness(x + 2, 0, 0, 0),
                Text = (t > 0 ? "+" : "") + (t / TimeSpan.TicksPerSecond) + "s",
                Foreground = mTimelineColor,
            };
            mCanvas.Children.Add(tb);

            tb = new TextBlock()
            {
                Margin = new Thickness(x + 2, mCanvasHeight - 16, 0, 0),
                Text = (t > 0 ? "+" : "") + (t / TimeSpan.TicksPerSecond) + "s",
                Foreground = mTimelineColor,
            };
            mCanvas.Children.Add(tb);
        }

        private void PlotLine(double x1, double y1, double x2, double y2, bool dashed)
        {
            Line c = new Line()
            {
                X1 = x1,
                X2 = x2,
                Y1 = y1,
                Y2 = y2,
                Stroke = mLineColor,
                StrokeThickness = 2,
            };
            if (dashed)
            {
                // Dash and gap are each four stroke widths long.
                c.StrokeDashArray = new DoubleCollection() { 4, 4 };
            }

            mCanvas.Children.Add(c);
        }

        private void PlotTriangle(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            PointCollection pts = new PointCollection()
            {
                new Point(x1, y1),
                new Point(x2, y2),
                new Point(x3, y3),
            };

            // The arrowhead is filled with the same colour as the edge lines and has no outline.
            Polygon p = new Polygon()
            {
                Points = pts,
                Fill = mLineColor,
                Stretch = Stretch.None,
                StrokeThickness = 0
            };

            mCanvas.Children.Add(p);
        }

        // Edge arrows
        private void PlotEdge(Event n1, Event n2, bool directed, bool dashed)
        {
            // The edge always starts at the centre of the source box. The target's anchor depends
            // on where it lies: left edge when fully to the right, right edge when fully to the
            // left, top when below, bottom when above, and centre when the boxes overlap.
            double x1 = n1.X + kNodeWidthActual / 2;
            double y1 = n1.Y + kNodeHeightActual / 2;

            double x2, y2;
            if (n2.X >= n1.X + kNodeWidthActual)
            {
                x2 = n2.X;
                y2 = n2.Y + kNodeHeightActual / 2;
            }
            else if (n1.X >= n2.X + kNodeWidthActual)
            {
                x2 = n2.X + kNodeWidthActual;
                y2 = n2.Y + kNodeHeightActual / 2;
            }
            else if (n2.Y >= n1.Y + kNodeHeightActual)
            {
                x2 = n2.X + kNodeWidthActual / 2;
                y2 = n2.Y;
            }
            else if (n1.Y >= n2.Y + kNodeHeightActual)
            {
                x2 = n2.X + kNodeWidthActual / 2;
                y2 = n2.Y + kNodeHeightActual;
            }
            else
            {
                x2 = n2.X + kNodeWidthActual / 2;
                y2 = n2.Y + kNodeHeightActual / 2;
            }

            PlotLine(x1, y1, x2, y2, dashed);

            if (directed)
            {
                // Scales the direction to length 12 and takes a perpendicular of the same length.
                // The triangle's base is then 12 px back from the tip and 12 px wide. Example: an
                // edge from (95, 26) to (300, 26) gives the points (288, 32), (288, 20) and (300,
                // 26).
                double tx = (x2 - x1);
                double ty = (y2 - y1);
                double tt = Math.Sqrt(tx * tx + ty * ty);
                tt /= 12;
                tx /= tt;
                ty /= tt;
                double perpx = -ty;
                double perpy = tx;
                PlotTriangle(x2 - tx + perpx * 0.5, y2 - ty + perpy * 0.5, x2 - tx - perpx * 0.5, y2 - ty - perpy * 0.5, x2, y2);
            }
        }

        /// <summary>
        /// Gradient must be two hex colours separated by a single slash. Anything else falls back
        /// to the default brushes. The darker variant, used for the selected box, scales each
        /// channel by 0.8, so 200 becomes 160.
        /// </summary>
        private LinearGradientBrush NodeGradient(Event node, bool darker)
        {
            if (node.Gradient != null && node.Gradient.Contains("/"))
            {
                string[] gradient = node.Gradient.Split('/');
                if (gradient.Length == 2)
                {
                    Color c0 = Helpers.ColorFromHexRGB(gradient[0]);
                    Color c1 = Helpers.ColorFromHexRGB(gradient[1]);
                    if (darker)
                    {
                        c0 = Color.FromRgb((byte)(c0.R * 0.8), (byte)(c0.G * 0.8), (byte)(c0.B * 0.8));
                        c1 = Color.FromRgb((byte)(c1.R * 0.8), (byte)(c1.G * 0.8), (byte)(c1.B * 0.8));
                    }
                    return new LinearGradientBrush(c0, c1, 90);
                }
            }
            return darker ? mDefaultDarkerGradient : mDefaultGradient;
        }

        /// <summary>
        /// Shortens an event path to its last component for display. For the two launch titles, the
        /// part from the first four spaces and a quote onward is cut off, so C:\a\b.exe followed by
        /// quoted arguments becomes b.exe. A path ending in a separator, such as C:\a\, yields C:\a
        /// from GetDirectoryName. If parsing throws or yields nothing, the full path is returned.
        /// </summary>
        private string GetPathForGraphNode(Event node)
        {
            var path = node.Path;
            if (!String.IsNullOrEmpty(path))
            {
                if (node.Title == "Invoked" || node.Title == "Dropped and Executed")
                {
                    int argumentsIndex = path.IndexOf("    \"");
                    if (argumentsIndex != -1)
                    {
                        path = path.Substring(0, argumentsIndex);
                    }
                }
                string str;
                try
                {
                    str = System.IO.Path.GetFileName(path);
                    if (String.IsNullOrEmpty(str))
                    {
                        str = System.IO.Path.GetDirectoryName(path);
                    }
                }
                catch (ArgumentException)
                {
                    str = null;
                }
                catch (PathTooLongException)
                {
                    str = null;
                }
                if (!String.IsNullOrEmpty(str))
                {
                    return str;
                }
            }
            return path;
        }

        // Lava behavior nodes
        private void PlotEvent(Event node)
        {
            // The Name carries the event id after the five-character "index" prefix. Node_Click
            // and SelectNode recover it with Substring(5).
            Border box = new Border()
            {
                Name = "index" + node.Id,
                Margin = new Thickness(node.X, node.Y, 0, 0),
                Width = kNodeWidthActual,
                Height = kNodeHeightActual,
                CornerRadius = new CornerRadius(5),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = NodeGradient(node, false)
            };
            box.MouseDown += Node_Click;

            StackPanel sp = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };
            box.Child = sp;

            // If you modify the icon size, update kNodeSize*Actual
            Image img = new Image()
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(node.Icon, UriKind.Relative)),
                Margin = new Thickness(2, 0, 2, 0)
            };
            sp.Children.Add(img);

            StackPanel sptext = new StackPanel()
            {
                Margin = new Thickness(2, 0, 2, 0)
            };
            sp.Children.Add(sptext);

            // The three text rows share a 130 px column and trim with an ellipsis. A tooltip
            // carries the full text when it is not empty.
            TextBlock name = new TextBlock()
            {
                Text = node.Title,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.Black,
                Width = 130,
            };
            if (node.Title != "")
            {
                name.ToolTip = node.Title;
            }
            sptext.Children.Add(name);

            string pathString = GetPathForGraphNode(node);
            TextBlock path = new TextBlock()
            {
                Text = pathString,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.Gray,
                Width = 130
            };
            if (pathString != "")
            {
                path.ToolTip = pathString;
            }
            sptext.Children.Add(path);

            TextBlock time = new TextBlock()
            {
                Text = node.TimeFull,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.Gray,
                Width = 130
            };
            if (node.TimeFull != "")
            {
                time.ToolTip = node.TimeFull;
            }
            sptext.Children.Add(time);

            mCanvas.Children.Add(box);
        }

        // Filters based on checkboxes
        private List<Event> FilterNodes()
        {
            // Each event type maps to one checkbox. Unlisted types, like "file" and "intro_hd",
            // follow the file-system box. Index 0, the root, is always kept, so the result is
            // empty only when nothing was loaded.
            List<Event> ret = new List<Event>();
            bool selCPU = FilterCPU.IsChecked == true;
            bool selFilesystem = FilterFileSystem.IsChecked == true;
            bool selNetwork = FilterNetwork.IsChecked == true;
            bool selProcesses = FilterProcesses.IsChecked == true;
            bool selRegistry = FilterRegistry.IsChecked == true;
            bool selAPI = FilterAPI.IsChecked == true;
            bool selMemory = FilterMemory.IsChecked == true;
            bool selPrivilege = FilterPrivilege.IsChecked == true;

            for (int i = 0; i < mEventsOriginal.Count; ++i)
            {
                Event eventCurrent = mEventsOriginal[i];

                // what kind of Event is it?
                bool add;
                switch (eventCurrent.EventType)
                {
                    case "file":
                        add = selFilesystem;
                        break;

                    case "proc":
                    case "cmd":
                        add = selProcesses;
                        break;

                    case "reg":
                        add = selRegistry;
                        break;

                    case "netacl":
                    case "dnsacl":
                        add = selNetwork;
                        break;

                    case "intro":
                    case "intro_cpu":
                        add = selCPU;
                        break;

                    case "intro_hd":
                        add = selFilesystem;
                        break;

                    case "usrm_apiw":
                        add = selAPI;
                        break;

                    case "usrm_meminsp":
                        add = selMemory;
                        break;

                    case "usrm_privesc":
                        add = selPrivilege;
                        break;

                    default:
                        add = selFilesystem;
                        break;
                }
                
                if (add || (i == 0))
                {
                    ret.Add(eventCurrent);
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies the selected event's icon, title, time, full path, size and hashes into the
        /// status bar.
        /// </summary>
        private void SetStatusBar(Event node)
        {
            StatusIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(node.Icon, UriKind.Relative));
            StatusTitle.Text = node.Title;
            StatusTime.Text = node.TimeFull;
            StatusDetail.Text = node.Path;
            StatusFileSize.Text = node.Filesize;
            StatusMD5.Text = node.Md5;
            StatusSHA1.Text = node.Sha1;
        }

        // Takes a string with the hex of the node id from a node and changes act as if it was selected
        private void SelectNode(string id)
        {
            // Walks every canvas child and recolours each event box. The selected box gets the
            // darker gradient and every other box gets its normal one, so the previous selection
            // is cleared. Only the selected box is scrolled into view, shown in the status bar and
            // synced to the list.
            foreach (var o in mCanvas.Children)
            {
                Border box = o as Border;
                if (box != null)
                { 
                    if (box.Name.StartsWith("index"))
                    {
                        string boxId = box.Name.Substring(5);
                        if (mIdToNodeMap.ContainsKey(boxId))
                        {
                            int index = mIdToNodeMap[boxId];
                            Event boxEvent = mEvents[index];
                            box.Background = NodeGradient(boxEvent, boxId == id);
                            if (boxId == id)
                            {
                                box.BringIntoView();
                                SetStatusBar(boxEvent);
                                mIgnoreSelect = true;
                                EventList.SelectedIndex = index;
                                mIgnoreSelect = false;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region UI callbacks
        
        // Callback for when we select a line in the list
        void EventList_Selected(object sender, EventArgs e)
        {
            // Set while SelectNode itself moves the list selection, so that change does not
            // trigger another SelectNode.
            if (mIgnoreSelect)
            {
                return;
            }
            if (!(sender is ListViewItem))
            {
                return;
            }
            // Only list rows whose content is an Event lead to a selection.
            object data = ((ListViewItem)sender).Content;
            if (!(data is Event))
            {
                return;
            }
            var n = (Event)data;

            SelectNode(n.Id);
        }

        void Filter_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the whole graph from mEventsOriginal. The new canvas starts with no box
            // highlighted.
            Layout();
        }

        void Node_Click(object sender, RoutedEventArgs e)
        {
            var b = (Border)sender;
            // Only event boxes carry the "index" prefix, and any other sender is ignored.
            if (!b.Name.StartsWith("index"))
            {
                return;
            }
            string id = b.Name.Substring(5);
            SelectNode(id);
        }

        void Export_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new System.Windows.Forms.SaveFileDialog()
            {
                Filter = "CSV File|*.csv",
                DefaultExt = "csv",
                Title = Properties.Resources.ExportDescription,
                CheckPathExists = true,
            };
            sfd.ShowDialog();
            // An empty FileName means the dialog was cancelled.
            if (sfd.FileName != "")
            {
                try
                {
                    // Writes UTF-8 without a byte order mark. The alert's URLs come first, one per
                    // line, ahead of the semicolon-separated header.
                    using var fs = sfd.OpenFile();
                    using var s = new StreamWriter(fs, new UTF8Encoding(false));

                    foreach(String url in mSecurityFile.Urls)
                    {
                        s.WriteLine(url);
                    }

                    s.WriteLine("PATH;SIZE;MD5;SHA1");
                    foreach (Event eventCurrent in mEventsOriginal)
                    {
                        // Only events with an MD5 or SHA1 value are exported, taken from the
                        // unfiltered list.
                        if (!String.IsNullOrEmpty(eventCurrent.Md5) || !String.IsNullOrEmpty(eventCurrent.Sha1))
                        {
                            // The path is wrapped in quotes with inner quotes doubled, so
                            // semicolons and quotes in it stay inside one field.
                            string path = "\"" + eventCurrent.Path.Replace("\"", "\"\"") + "\"";

                            string filesize = "";
                            // The size is the third space-separated token of Filesize, and each
                            // hash is the second token of its field. Fields with fewer tokens
                            // export as empty.
                            string[] filesizeTokens = eventCurrent.Filesize.Split(' ');
                            if (filesizeTokens.Length > 2)
                            {
                                filesize = filesizeTokens[2];
                            }

                            string md5 = "";
                            string[] md5Tokens = eventCurrent.Md5.Split(' ');
                            if (md5Tokens.Length > 1)
                            {
                                md5 = md5Tokens[1];
                            }

                            string sha1 = "";
                            string[] sha1Tokens = eventCurrent.Sha1.Split(' ');
                            if (sha1Tokens.Length > 1)
                            {
                                sha1 = sha1Tokens[1];
                            }

                            s.WriteLine(path + ";" + filesize + ";" + md5 + ";" + sha1);
                        }
                    }
                    s.Close();
                    fs.Close();
                }
                catch (Exception)
                {
                    // Any failure in opening or writing the file ends in this one message naming
                    // the chosen file.
                    MessageBox.Show(string.Format("{0} {1}", Properties.Resources.FailedToExport, sfd.FileName), ValneMex.Properties.Resources.GenericTitle);
                }
            }
        }

        #endregion

    }
}
