/*
 * Wraps one application record from the manageability layer as a bindable row. The BrAppInfo
 * constructor copies the ids, state and name, then works out a display location, label,
 * application name and icon for the app type. Every property setter raises PropertyChanged only
 * when its value really changes. ProcessAppDetails turns a whole snapshot into rows. A refreshing
 * collection can use Matches, the IEqualityComparer members and UpdateInPlaceWith to treat rows
 * with the same AppId as one item and copy fresh values onto the existing row. ColumnDescriptions
 * supplies the grid columns, whose tags name the properties that are shown and sorted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

using ValneMex;
using ManageabilityLib;
using System.Windows.Media.Imaging;
using System.Windows;
using BellaLia.Properties;

namespace BellaLia
{
    /// <summary>
    /// Identity is AppId alone, for comparison, hashing and in-place refresh, so two rows that
    /// differ only in name or state count as the same item.
    /// </summary>
    public class AppDetail : INotifyPropertyChanged, IEqualityComparer<AppDetail>, IUpdateInPlace<AppDetail>
    {
        private long mAppId;
        private long mVmId;
        private long mProxyId;
        private ProxyState mProxyState;
        private string mShowProxyState;
        private ManageabilityLib.AppType mType;
        private string mName;
        private string mLocation;
        private string mLocationLabel;
        private string mApplication;
        private string mTabCountLabel;
        private BitmapSource mAppIcon;
        private Stream mThumbnailImageStream;


        public long AppId
        {
            get { return mAppId; }
            set { UpdateProperty(ref mAppId, value, "AppId"); }
        }
        public long VmId
        {
            get { return mVmId; }
            set { UpdateProperty(ref mVmId, value, "VmId"); }
        }
        public long ProxyId
        {
            get { return mProxyId; }
            set { UpdateProperty(ref mProxyId, value, "ProxyId"); }
        }
        public ProxyState ProxyState
        {
            get { return mProxyState; }
            set { UpdateProperty(ref mProxyState, value, "ProxyState"); }
        }
        public string ShowProxyState
        {
            get { return mShowProxyState; }
            set { UpdateProperty(ref mShowProxyState, value, "ShowProxyState"); }
        }
        public ManageabilityLib.AppType Type
        {
            get { return mType; }
            set { UpdateProperty(ref mType, value, "Type"); }
        }
        public string Name
        {
            get { return mName; }
            set { UpdateProperty(ref mName, value, "Name"); }
        }
        public string Location
        {
            get { return mLocation; }
            set { UpdateProperty(ref mLocation, value, "Location"); }
        }
        public string LocationLabel
        {
            get { return mLocationLabel; }
            set { UpdateProperty(ref mLocationLabel, value, "LocationLabel"); }
        }
        public string Application
        {
            get { return mApplication; }
            set { UpdateProperty(ref mApplication, value, "Application"); }
        }
        public string TabCountLabel
        {
            get { return mTabCountLabel; }
            set { UpdateProperty(ref mTabCountLabel, value, "TabCountLabel"); }
        }
        public BitmapSource AppIcon
        {
            get { return mAppIcon; }
            set { UpdateProperty(ref mAppIcon, value, "AppIcon"); }
        }
        public Stream ThumbnailImageStream
        {
            get { return mThumbnailImageStream; }
            set { UpdateProperty(ref mThumbnailImageStream, value, "ThumbnailImageStream"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for one property name on the calling thread, and does nothing
        /// when no handler is attached.
        /// </summary>
        void Changed(string propertyName)
        {
            // Create a temporary alias to the event. 
            // This helps to avoid a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            PropertyChangedEventHandler propertyChanged;
            lock (this)
            {
                propertyChanged = PropertyChanged;
            }

            // Event will be null if there are no subscribers 
            if (propertyChanged != null)
            {
                propertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Always stores the new value but notifies only on a real change. Two nulls count as
        /// equal, and otherwise Equals on the new value decides. For example, setting Name from "a"
        /// to "a" raises nothing, and setting it from null to "a" raises "Name". For a non-nullable
        /// value type the null checks never match, so Equals decides.
        /// </summary>
        void UpdateProperty<T>(ref T old, T val, string propertyName)
        {

            bool same = false;
            if (old == null)
            {
                if (val == null)
                    same = true;
            }
            else if (val != null)
            {
                same = val.Equals(old);
            }


            old = val;

            if (!same)
                Changed(propertyName);
        }

        /// <summary>
        /// Lets one instance serve as the comparer for set operations such as Except, delegating to
        /// Matches.
        /// </summary>
        bool IEqualityComparer<AppDetail>.Equals(AppDetail x, AppDetail y)
        {
            return x.Matches(y);
        }

        /// <summary>
        /// The hash is taken from AppId only, which keeps it consistent with Matches: rows that
        /// compare equal always hash alike.
        /// </summary>
        int IEqualityComparer<AppDetail>.GetHashCode(AppDetail obj)
        {
            return obj.AppId.GetHashCode();
        }

        public bool Matches(AppDetail other)
        {
            return AppId == other.AppId;
        }

        /// <summary>
        /// Part of the IUpdateInPlace contract; rows need no preparation before they are added.
        /// </summary>
        public void UpdateBeforeAdding()
        {
            //nop
        }

        /// <summary>
        /// Copies the other row's values through the setters, so bound views see change events only
        /// for fields that differ.
        /// </summary>
        public void UpdateInPlaceWith(AppDetail other)
        {
            AppId = other.AppId;
            VmId = other.VmId;
            ProxyId = other.ProxyId;

            ProxyState = other.ProxyState;
            ShowProxyState = other.ShowProxyState;
            Type = other.Type;
            Name = other.Name;

            Location = other.Location;
            LocationLabel = other.LocationLabel;
            TabCountLabel = other.TabCountLabel;
            ThumbnailImageStream = other.ThumbnailImageStream;
            // The icon is replaced only when the application text differs, so a refresh that keeps
            // the same application keeps the icon already loaded, even if the other row carries a
            // different AppIcon.
            if (Application != other.Application)
            {
                Application = other.Application;
                AppIcon = other.AppIcon;
            }
        }

        /// <summary>
        /// Builds the list eagerly, so the returned sequence is fixed and can be enumerated more
        /// than once without creating new rows.
        /// </summary>
        public static IEnumerable<AppDetail> ProcessAppDetails(ReadOnlyCollection<BrAppInfo> apps)
        {
            List<AppDetail> appList = new List<AppDetail>();

            foreach (BrAppInfo info in apps)
            {
                appList.Add(new AppDetail(info));
            }

            return appList;
        }

        /// <summary>
        /// Parameterless constructor, needed so a collection can create an instance to act as the
        /// equality comparer.
        /// </summary>
        public AppDetail()
        {
        }

        /// <summary>
        /// Fills every common field first, then lets the app type decide Location, LocationLabel,
        /// Application, AppIcon and, for browsers, TabCountLabel. Types not handled in the switch
        /// leave these null.
        /// </summary>
        public AppDetail(BrAppInfo info)
        {
            AppId = info.AppId;
            VmId = info.VMId;
            ProxyId = info.ProxyId;

            // For example, a state printing as PROXY_STATE_PAUSED shows as PAUSED.
            ProxyState = info.ProxyState;

            //Value is like PROXY_STATE_RUNNING
            ShowProxyState = info.ProxyState.ToString().Replace("PROXY_STATE_", "");

            Type = info.Type;

            Name = info.AppDisplayName;
            ThumbnailImageStream = info.ThumbnailImageStream;
            bool nameIsUri, uriIsFile;
            string simplifiedName = GetSimplifiedName(Name, out nameIsUri, out uriIsFile);
            // The suffix is the text after the last dot of a non-URI name: "report.final.docx"
            // gives ".docx", and a name with no dot such as "readme" gives ".readme". URIs and
            // null names give "".
            string suffix = (!nameIsUri && simplifiedName != null) ? ("." + simplifiedName.Split('.').Last()) : "";

            switch (Type)
            {
                case ManageabilityLib.AppType.AppTypeUntrustedDoc:
                    Location = Path.GetFileName(simplifiedName);
                    LocationLabel = Properties.Resources.LabelFileName;
                    // A document with no name falls back to the ".zip" extension, and the icon and
                    // application name come from the system's association for that extension
                    // instead of the record's executable.
                    if (String.IsNullOrEmpty(simplifiedName))
                    {
                        Location = ".zip";
                        suffix = ".zip";
                        var zipType = AppType.GetAppType(suffix);
                        AppIcon = zipType.Icon;
                        Application = zipType.Name;
                        return;
                    }
                    Application = info.AppExePrettyName;
                    AppIcon = AppType.GetApplicationIcon(info.AppExePath);
                    return;

                // Preview rows take their icon from the association of the file suffix, not from
                // an executable.
                case ManageabilityLib.AppType.AppTypeUntrustedPreview:
                    {
                        Location = Path.GetFileName(simplifiedName);
                        LocationLabel = Properties.Resources.LabelFileName;
                        Application = Properties.Resources.ApplicationPreview;
                        AppIcon = AppType.GetAppType(suffix).Icon;
                    }
                    return;

                case ManageabilityLib.AppType.AppTypeUntrustedExecutable:
                    Location = Path.GetFileName(simplifiedName);
                    LocationLabel = Properties.Resources.LabelFileName;
                    AppIcon = null;
                    Application = Properties.Resources.ApplicationUntrustedExecutable;
                    return;

                case ManageabilityLib.AppType.AppTypeBrowserFirefox:
                    Location = (simplifiedName != null ? simplifiedName : String.Empty);
                    // A file URI is labelled as a file name and has no tab count; any other URI is
                    // labelled as a URL with a tab count.
                    LocationLabel = (uriIsFile ? Properties.Resources.LabelFileName : Properties.Resources.LabelURL);
                    // The Firefox icon path is read from the registry's default icon entry for
                    // FirefoxHTML and passed through GetIconFromIconPath.
                    AppIcon = AppType.GetIconFromIconPath((string)Bralara.Utils.GetHKCRValue(@"FirefoxHTML\DefaultIcon", ""));
                    Application = Properties.Resources.ApplicationMozillaFirefox;
                    TabCountLabel = uriIsFile ? null : Properties.Resources.LabelTabCount;
                    return;

                // Chrome and BLP share one branch. A configuration flag chooses between the
                // registry icon for ChromeHTML with the Chrome name, and the icon of chrome.exe
                // under the install launch directory with the secure-browser name.
                case ManageabilityLib.AppType.AppTypeBrowserChrome:
                case ManageabilityLib.AppType.AppTypeBLP:
                    Location = (simplifiedName != null ? simplifiedName : String.Empty);
                    LocationLabel = (uriIsFile ? Properties.Resources.LabelFileName : Properties.Resources.LabelURL);
                    if (CppLibs.GetPropertyBoolean("Browser.ChromeShouldExtractIcon")) {
                        AppIcon = AppType.GetIconFromIconPath((string)Bralara.Utils.GetHKCRValue(@"ChromeHTML\DefaultIcon", ""));
                        Application = Properties.Resources.ApplicationGoogleChrome;
                    }
                    else {
                        AppIcon = AppType.GetApplicationIcon(Bralara.Utils.InstallLaunchDir() + @"servers\chrome.exe");
                        Application = Properties.Resources.ApplicationSecureBrowser;
                    }
                    TabCountLabel = uriIsFile ? null : Properties.Resources.LabelTabCount;
                    return;

                case ManageabilityLib.AppType.AppTypeBrowserIE:
                    Location = (simplifiedName != null ? simplifiedName : String.Empty);
                    LocationLabel = (uriIsFile ? Properties.Resources.LabelFileName : Properties.Resources.LabelURL);
                    AppIcon = AppType.GetIconFromIconPath((string)Bralara.Utils.GetHKCRValue(@"IE.AssocFile.HTM\DefaultIcon", ""));
                    Application = Properties.Resources.ApplicationInternetExplorer;
                    TabCountLabel = uriIsFile ? null : Properties.Resources.LabelTabCount;
                    return;

                // Download rows always carry a URL label and no icon, whatever the name holds.
                case ManageabilityLib.AppType.AppTypeDownload:
                    Location = (simplifiedName != null ? simplifiedName : String.Empty);
                    LocationLabel = Properties.Resources.LabelURL;
                    AppIcon = null;
                    Application = Properties.Resources.ApplicationDownload;
                    return;

                default:
                    break;
            }
        }

        /// <summary>
        /// Each tag is the name of a bindable property and is used as the sort key when its header
        /// is clicked. Headers and tags are paired crosswise on purpose: the Application property
        /// appears under the type header, Location under the name header, and Name under the
        /// full-name header.
        /// </summary>
        public static IEnumerable<ColumnDesc> ColumnDescriptions()
        {
            return new List<ColumnDesc> {
                new ColumnDesc("AppId",InvariantResources.AppColumnDescAppId, 
                    InvariantResources.AppColumnDescAppIdTip), 
                new ColumnDesc("VmId",InvariantResources.AppColumnDescVmId,
                    InvariantResources.AppColumnDescVmIdTip), 
                new ColumnDesc("ProxyId",InvariantResources.AppColumnDescProxyId, 
                    InvariantResources.AppColumnDescProxyIdTip), 
                new ColumnDesc("ShowProxyState",InvariantResources.AppColumnDescProxyState, 
                    InvariantResources.AppColumnDescProxyStateTip), 
                new ColumnDesc("Application",InvariantResources.AppColumnDescType, 
                    InvariantResources.AppColumnDescTypeTip),
                new ColumnDesc("Location",InvariantResources.AppColumnDescName, 
                    InvariantResources.AppColumnDescNameTip),
                new ColumnDesc("Name",InvariantResources.AppColumnDescFullName, 
                    InvariantResources.AppColumnDescFullNameTip)
            };
        }

        public static string GetSimplifiedName(string rawName, out bool nameIsUri, out bool uriIsFile)
        {
            string simplifiedName = rawName;
            nameIsUri = false;
            uriIsFile = false;
            if (Uri.IsWellFormedUriString(rawName, UriKind.Absolute))
            {
                nameIsUri = true;
                Uri uri = new Uri(rawName);
                // The www check runs before the file check, so only the host is kept for a www
                // address, whatever its path.
                if (uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                {
                    simplifiedName = uri.Host.Substring("www.".Length);
                }
                else if (uri.AbsoluteUri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    uriIsFile = true;
                    // Splitting on both slash kinds and unescaping keeps only the readable last
                    // path segment.
                    simplifiedName = Uri.UnescapeDataString(uri.AbsoluteUri.Split('/', '\\').Last());
                }
                else
                {
                    simplifiedName = uri.Host;
                }
            }
            return simplifiedName;
        }
    }


}
