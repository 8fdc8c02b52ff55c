/*
 * Builds and keeps one row of per-VM display data for a WPF view. The full constructor reads a
 * BrMicroVMInfo record and the shared list of AppDetail objects, then derives display strings,
 * visibilities and a thumbnail, and can also copy runtime statistics scaled for display. Every
 * property setter goes through UpdateProperty, which stores the value and raises PropertyChanged
 * only when it differs, so bindings refresh just the fields that moved. UpdateInPlaceWith merges a
 * freshly built snapshot into an existing object field by field and then recomputes the thumbnail.
 * Identity for matching and hashing is VmId alone, and two static methods list the columns a grid
 * can show.
 */
namespace BellaLia {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using ValneMex;
    using ManageabilityLib;
    using Bralara;

    /// <summary>
    /// Equality through the explicit IEqualityComparer members and Matches looks only at VmId, so
    /// two snapshots of the same VM compare equal whatever their other fields hold.
    /// </summary>
    public class VmDetail : INotifyPropertyChanged, IEqualityComparer<VmDetail>, IUpdateInPlace<VmDetail> {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler list under the lock and invokes the copy outside it. Handlers
        /// therefore run without the lock held, and an unsubscribe on another thread between the
        /// null test and the call can't leave a null delegate to invoke.
        /// </summary>
        private void Changed(string propertyName) {
            PropertyChangedEventHandler evh;
            lock (this) {
                evh = this.PropertyChanged;
            }

            if (evh != null) {
                evh(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Always stores val, then compares the previous value with it. Two nulls count as equal,
        /// null against non-null counts as a change either way, and otherwise val.Equals(old)
        /// decides. For example, setting State to "Running" when it already holds "Running" raises
        /// nothing. A reference type without value equality, such as a new LINQ query for Apps,
        /// counts as changed whenever it is a different instance.
        /// </summary>
        private void UpdateProperty<T>(ref T old, T val, string propertyName) {
            bool same = false;

            if (old == null) {
                same = (val == null);
            } else {
                if (val != null) { same = val.Equals(old); }
            }

            // The assignment happens before the event, so handlers that read the property back see
            // the new value.
            old = val;

            if (!same) {
                Changed(propertyName);
            }
        }

        /// <summary>
        /// Key for Matches, GetHashCode and the app filter in AddAppDetail. The constructor sets it
        /// before anything reads it, and UpdateInPlaceWith leaves it unchanged.
        /// </summary>
        public long VmId
        {
            get { return mVmId; }
            set { this.UpdateProperty(ref this.mVmId, value, "VmId"); }
        }

        /// <summary>
        /// Holds the uVMLabel resource format applied to the name with any leading "uVM" removed,
        /// not the raw name.
        /// </summary>
        public string VmName
        {
            get { return mVmName; }
            set { this.UpdateProperty(ref this.mVmName, value, "VmName"); }
        }

        public long DomainId
        {
            get { return mDomainId; }
            set { this.UpdateProperty(ref this.mDomainId, value, "DomainId"); }
        }

        public VMBasicState BasicState
        {
            get { return mBasicState; }
            set { this.UpdateProperty(ref this.mBasicState, value, "BasicState"); }
        }

        public VMDetailState DetailState
        {
            get { return mDetailState; }
            set { this.UpdateProperty(ref this.mDetailState, value, "DetailState"); }
        }

        /// <summary>
        /// DetailState's enum name with the "VMDetailState" prefix cut out, e.g.
        /// VMDetailStateSuspended becomes "Suspended".
        /// </summary>
        public string State
        {
            get { return mState; }
            set { this.UpdateProperty(ref this.mState, value, "State"); }
        }

        public bool ShowThumbnail
        {
            get { return mShowThumbnail; }
            set { this.UpdateProperty(ref this.mShowThumbnail, value, "ShowThumbnail"); }
        }

        public string UpTime
        {
            get { return mUpTime; }
            set { this.UpdateProperty(ref this.mUpTime, value, "UpTime"); }
        }

        public long ActiveAppId
        {
            get { return mActiveAppId; }
            set { this.UpdateProperty(ref this.mActiveAppId, value, "ActiveAppId"); }
        }
		
        /// <summary>
        /// Stays null on a new object when the VM reports kInvalidAppId, so the grid shows no id
        /// rather than the marker value.
        /// </summary>
        public string ShowActiveAppId
        {
            get { return mShowActiveAppId; }
            set { this.UpdateProperty(ref this.mShowActiveAppId, value, "ShowActiveAppId"); }
        }

        /// <summary>
        /// Last valid active app id seen. UpdateThumbnail prefers this app, and UpdateInPlaceWith
        /// keeps the old value when the new snapshot holds 0 or kInvalidAppId.
        /// </summary>
        public long LastActiveAppId
        {
            get { return mLastActiveAppId; }
            set { this.UpdateProperty(ref this.mLastActiveAppId, value, "LastActiveAppId"); }
        }

        public string ActiveAppName
        {
            get { return mActiveAppName; }
            set { this.UpdateProperty(ref this.mActiveAppName, value, "ActiveAppName"); }
        }

        public ManageabilityLib.AppType ActiveType
        {
            get { return mActiveType; }
            set { this.UpdateProperty(ref this.mActiveType, value, "ActiveType"); }
        }

        /// <summary>
        /// Holds the deferred Where query built in AddAppDetail over the caller's app list. Each
        /// enumeration filters that list again as it stands at that moment.
        /// </summary>
        public IEnumerable<AppDetail> Apps
        {
            get { return mApps; }
            set { this.UpdateProperty(ref this.mApps, value, "Apps"); }
        }

        public IEnumerable<long> AppIds
        {
            get { return mAppIds; }
            set { this.UpdateProperty(ref this.mAppIds, value, "AppIds"); }
        }        

        public string ShowAppIds
        {
            get { return mShowAppIds; }
            set { this.UpdateProperty(ref this.mShowAppIds, value, "ShowAppIds"); }
        }

        public string AudioOutput
        {
            get { return mAudioOutput; }
            set { this.UpdateProperty(ref this.mAudioOutput, value, "AudioOutput"); }
        }

        public string NetworkActive
        {
            get { return mNetworkActive; }
            set { this.UpdateProperty(ref this.mNetworkActive, value, "NetworkActive"); }
        }

        public BralaraNetworkContainmentType NetworkStatusCode
        {
            get { return mNetworkStatusCode; }
            set { this.UpdateProperty(ref this.mNetworkStatusCode, value, "NetworkStatusCode"); }
        }

        /// <summary>
        /// Whole mebibytes: the constructor divides the byte count by 1024 twice with long
        /// division, so any remainder is dropped.
        /// </summary>
        public long Mem
        {
            get { return mMem; }
            set { this.UpdateProperty(ref this.mMem, value, "Mem"); }
        }

        /// <summary>
        /// Unlike the neighbouring memory fields, the three balloon values are copied from the
        /// stats without scaling.
        /// </summary>
        public long BalloonCurrent
        {
            get { return mBalloonCurrent; }
            set { this.UpdateProperty(ref this.mBalloonCurrent, value, "BalloonCurrent"); }
        }

        public long BalloonMin
        {
            get { return mBalloonMin; }
            set { this.UpdateProperty(ref this.mBalloonMin, value, "BalloonMin"); }
        }

        public long BalloonMax
        {
            get { return mBalloonMax; }
            set { this.UpdateProperty(ref this.mBalloonMax, value, "BalloonMax"); }
        }

        public long PrivateDivergedMemory
        {
            get { return mPrivateDivergedMemory; }
            set { this.UpdateProperty(ref this.mPrivateDivergedMemory, value, "PrivateDivergedMemory"); }
        }

        /// <summary>
        /// Listed by MemoryColumnDescriptions only in a 32-bit process, though it is filled either
        /// way.
        /// </summary>
        public long LowMem
        {
            get { return mLowMem; }
            set { this.UpdateProperty(ref this.mLowMem, value, "LowMem"); }
        }

        public long HighMem
        {
            get { return mHighMem; }
            set { this.UpdateProperty(ref this.mHighMem, value, "HighMem"); }
        }

        public long OnDemandMemory
        {
            get { return mOnDemandMemory; }
            set { this.UpdateProperty(ref this.mOnDemandMemory, value, "OnDemandMemory"); }
        }

        public long TemplateSharedMemory
        {
            get { return mTemplateSharedMemory; }
            set { this.UpdateProperty(ref this.mTemplateSharedMemory, value, "TemplateSharedMemory"); }
        }

        public long ZeroMappedMemory
        {
            get { return mZeroMappedMemory; }
            set { this.UpdateProperty(ref this.mZeroMappedMemory, value, "ZeroMappedMemory"); }
        }

        /// <summary>
        /// The raw stats integer divided by 10 as a float, e.g. 253 becomes 25.3.
        /// ShowCpuUserPercent holds that float in the default format.
        /// </summary>
        public float UxendmCpuUser
        {
            get { return mUxendmCpuUser; }
            set { this.UpdateProperty(ref this.mUxendmCpuUser, value, "UxendmCpuUser"); }
        }

        public float UxendmCpuKernel
        {
            get { return mUxendmCpuKernel; }
            set { this.UpdateProperty(ref this.mUxendmCpuKernel, value, "UxendmCpuKernel"); }
        }

        public string ShowCpuKernelPercent
        {
            get { return mShowCpuKernelPercent; }
            set { this.UpdateProperty(ref this.mShowCpuKernelPercent, value, "ShowCpuKernelPercent"); }
        }

        public string ShowCpuUserPercent
        {
            get { return mShowCpuUserPercent; }
            set { this.UpdateProperty(ref this.mShowCpuUserPercent, value, "ShowCpuUserPercent"); }
        }

        public string ShowCpuKernelTotal
        {
            get { return mShowCpuKernelTotal; }
            set { this.UpdateProperty(ref this.mShowCpuKernelTotal, value, "ShowCpuKernelTotal"); }
        }

        public string ShowCpuUserTotal
        {
            get { return mShowCpuUserTotal; }
            set { this.UpdateProperty(ref this.mShowCpuUserTotal, value, "ShowCpuUserTotal"); }
        }

        public string TemplateStage1
        {
            get { return mTemplateStage1; }
            set { this.UpdateProperty(ref this.mTemplateStage1, value, "TemplateStage1"); }
        }

        public string TemplateStage2
        {
            get { return mTemplateStage2; }
            set { this.UpdateProperty(ref this.mTemplateStage2, value, "TemplateStage2"); }
        }

        public long IoReads
        {
            get { return mIoReads; }
            set { this.UpdateProperty(ref this.mIoReads, value, "IoReads"); }
        }

        public long IoWrites
        {
            get { return mIoWrites; }
            set { this.UpdateProperty(ref this.mIoWrites, value, "IoWrites"); }
        }

        /// <summary>
        /// Formatted by ShowDurationMilliseconds from the "last-packet" stat, which is treated as
        /// milliseconds.
        /// </summary>
        public string LastPacket
        {
            get { return mLastPacket; }
            set { this.UpdateProperty(ref this.mLastPacket, value, "LastPacket"); }
        }

        public long Tx
        {
            get { return mTx; }
            set { this.UpdateProperty(ref this.mTx, value, "Tx"); }
        }

        public long TxNav
        {
            get { return mTxNav; }
            set { this.UpdateProperty(ref this.mTxNav, value, "TxNav"); }
        }

        public long Rx
        {
            get { return mRx; }
            set { this.UpdateProperty(ref this.mRx, value, "Rx"); }
        }

        public long RxNav
        {
            get { return mRxNav; }
            set { this.UpdateProperty(ref this.mRxNav, value, "RxNav"); }
        }

        public long TcpConn
        {
            get { return mTcpConn; }
            set { this.UpdateProperty(ref this.mTcpConn, value, "TcpConn"); }
        }

        public long TcpNav
        {
            get { return mTcpNav; }
            set { this.UpdateProperty(ref this.mTcpNav, value, "TcpNav"); }
        }

        public BitmapSource AppIcon
        {
            get { return mAppIcon; }
            set { this.UpdateProperty(ref this.mAppIcon, value, "AppIcon"); }
        }

        public string Application
        {
            get { return mApplication; }
            set { this.UpdateProperty(ref this.mApplication, value, "Application"); }
        }

        public int TabCount
        {
            get { return mTabCount; }
            set { this.UpdateProperty(ref this.mTabCount, value, "TabCount"); }
        }

        public string TabCountLabel
        {
            get { return mTabCountLabel; }
            set { this.UpdateProperty(ref this.mTabCountLabel, value, "TabCountLabel"); }
        }

        /// <summary>
        /// Collapsed when the VM has no apps. Otherwise it comes from BoolToVisiblity of whether
        /// the chosen app has a TabCountLabel.
        /// </summary>
        public Visibility TabCountVisible
        {
            get { return mTabCountVisible; }
            set { this.UpdateProperty(ref this.mTabCountVisible, value, "TabCountVisible"); }
        }

        public string Location
        {
            get { return mLocation; }
            set { this.UpdateProperty(ref this.mLocation, value, "Location"); }
        }

        public string LocationLabel
        {
            get { return mLocationLabel; }
            set { this.UpdateProperty(ref this.mLocationLabel, value, "LocationLabel"); }
        }

        /// <summary>
        /// The six Ok/No visibilities come in pairs set together by Internet, Secure and Intranet.
        /// Within a pair at most one is driven by true, and both are driven by false when
        /// networking is denied.
        /// </summary>
        public Visibility InternetOkVisible
        {
            get { return mInternetOkVisible; }
            set { this.UpdateProperty(ref this.mInternetOkVisible, value, "InternetOkVisible"); }
        }

        public Visibility InternetNoVisible
        {
            get { return mInternetNoVisible; }
            set { this.UpdateProperty(ref this.mInternetNoVisible, value, "InternetNoVisible"); }
        }

        public Visibility IntranetOkVisible
        {
            get { return mIntranetOkVisible; }
            set { this.UpdateProperty(ref this.mIntranetOkVisible, value, "IntranetOkVisible"); }
        }

        public Visibility IntranetNoVisible
        {
            get { return mIntranetNoVisible; }
            set { this.UpdateProperty(ref this.mIntranetNoVisible, value, "IntranetNoVisible"); }
        }

        public Visibility SecureOkVisible
        {
            get { return mSecureOkVisible; }
            set { this.UpdateProperty(ref this.mSecureOkVisible, value, "SecureOkVisible"); }
        }

        public Visibility SecureNoVisible
        {
            get { return mSecureNoVisible; }
            set { this.UpdateProperty(ref this.mSecureNoVisible, value, "SecureNoVisible"); }
        }

        /// <summary>
        /// Setting this always raises the two border size notifications, even when UpdateProperty
        /// saw no change, because those getters depend on whether a bitmap is present.
        /// </summary>
        public ImageSource ThumbnailBitmap
        {
            get { return mThumbnailBitmap; }
            set
            {
                this.UpdateProperty(ref this.mThumbnailBitmap, value, "ThumbnailBitmap");
                // the border's size follows the thumbnail
                Changed("ThumbnailBorderWidth");
                Changed("ThumbnailBorderHeight");
            }
        }

        /// <summary>
        /// Fixed size of the thumbnail area. The border uses it only while no bitmap is loaded.
        /// </summary>
        public double ThumbnailGridWidth { get { return 126; } }

        public double ThumbnailGridHeight { get { return 82; } }

        /// <summary>
        /// Returns NaN once a bitmap exists, which WPF reads as automatic sizing for Width and
        /// Height. The border then fits the image instead of the 126 by 82 placeholder.
        /// </summary>
        public double ThumbnailBorderWidth { get { return (ThumbnailBitmap == null) ? ThumbnailGridWidth : double.NaN; } }

        public double ThumbnailBorderHeight { get { return (ThumbnailBitmap == null) ? ThumbnailGridHeight : double.NaN; } }

        long mVmId;
        string mVmName;
        long mDomainId;
        VMBasicState mBasicState;
        VMDetailState mDetailState;
        string mState;
        bool mShowThumbnail;
        string mUpTime;
        long mActiveAppId;
        /// <summary>
        /// Active app id for which no id is shown and LastActiveAppId is not updated. It is checked
        /// in the constructor and in UpdateInPlaceWith.
        /// </summary>
        const long kInvalidAppId = (long)UInt32.MaxValue - 1; // 0xfffffffe
        string mShowActiveAppId;        
        long mLastActiveAppId;
        string mActiveAppName;
        ManageabilityLib.AppType mActiveType;
        /// <summary>
        /// Null only on objects from the parameterless constructor; UpdateThumbnail checks for
        /// that.
        /// </summary>
        IEnumerable<AppDetail> mApps;
        IEnumerable<long>  mAppIds; 
        string mShowAppIds;
        string mAudioOutput;
        string mNetworkActive;
        BralaraNetworkContainmentType mNetworkStatusCode;
        long mMem;
        long mBalloonCurrent;
        long mBalloonMin;
        long mBalloonMax;
        long mPrivateDivergedMemory;
        long mLowMem;
        long mHighMem;
        long mOnDemandMemory;
        long mTemplateSharedMemory;
        long mZeroMappedMemory;
        //VM CPU Charts:
        float mUxendmCpuUser;
        float mUxendmCpuKernel;
        string mShowCpuKernelPercent ;
        string mShowCpuUserPercent ;
        string mShowCpuKernelTotal ;
        string mShowCpuUserTotal ;

        string mTemplateStage1;
        string mTemplateStage2;

        long mIoReads;
        long mIoWrites;
        string mLastPacket;
        long mTx;
        long mTxNav;
        long mRx;
        long mRxNav;
        long mTcpConn;
        long mTcpNav;

        BitmapSource mAppIcon;
        string mApplication;

        int mTabCount;
        string mTabCountLabel;
        Visibility mTabCountVisible;
        string mLocation;
        string mLocationLabel;

        Visibility mInternetOkVisible;
        Visibility mInternetNoVisible;
        Visibility mIntranetOkVisible;
        Visibility mIntranetNoVisible;
        Visibility mSecureOkVisible;
        Visibility mSecureNoVisible;

        /// <summary>
        /// Kept across updates once the VM stops running; see UpdateThumbnail.
        /// </summary>
        ImageSource mThumbnailBitmap;

        /// <summary>
        /// Delegates to Matches, so equality is VmId equality. x must be non-null, since its method
        /// is called.
        /// </summary>
        bool IEqualityComparer<VmDetail>.Equals(VmDetail x, VmDetail y)
        {
            return x.Matches(y);
        }

        /// <summary>
        /// Hashes VmId only, matching the Equals above so that equal items share a hash.
        /// </summary>
        int IEqualityComparer<VmDetail>.GetHashCode(VmDetail obj)
        {
            return obj.VmId.GetHashCode();
        }

        /// <summary>
        /// Builds one VmDetail per entry in input order and returns a filled List, so the result is
        /// not lazy. Every item filters the same apps sequence by its own VmId, and stats are read
        /// for all entries or for none.
        /// </summary>
        public static IEnumerable<VmDetail> ProcessVmDetails(System.Collections.ObjectModel.ReadOnlyCollection<BrMicroVMInfo> vms, IEnumerable<AppDetail> apps, bool withStats)
        {
            var result = new List<VmDetail>();
            foreach (BrMicroVMInfo vmi in vms)
            {
                result.Add(new VmDetail(vmi, apps, withStats));
            }
            return result;
        }

        /// <summary>
        /// Leaves every field at its default. Apps stays null, so UpdateThumbnail exits early, and
        /// the thumbnail border keeps its fixed 126 by 82 size.
        /// </summary>
        public VmDetail()
        {
        }

        /// <summary>
        /// Order matters here. VmId is assigned before AddAppDetail, whose filter reads it.
        /// BasicState, LastActiveAppId and Apps are all set before UpdateThumbnail, which reads all
        /// three. The memory, CPU, template, IO and traffic fields, plus DomainId and AudioOutput,
        /// are filled only when withStats is true and keep their defaults otherwise.
        /// </summary>
        public VmDetail(BrMicroVMInfo info, IEnumerable<AppDetail> apps, bool withStats)
        {
            // Set up the VM detail info
            VmId = info.Id;

            // Root VM displayed as just the number
            var vmName = info.Name.StartsWith("uVM") ? info.Name.Substring(3) : info.Name;
            // A name such as "uVM12" gives "12" before formatting; a name without the prefix
            // passes through whole.
            VmName = string.Format(Properties.Resources.uVMLabel, vmName);
            BasicState = info.BasicState;                
            DetailState = info.DetailState;
            State = info.DetailState.ToString().Replace("VMDetailState", "");
            // Thumbnails are suppressed for idle VMs and for the PreDestroyed, Suspended and
            // PreSwapin detail states, and allowed for every other non-idle state.
            ShowThumbnail = !info.IsIdle &&
                            info.DetailState != VMDetailState.VMDetailStatePreDestroyed &&
                            info.DetailState != VMDetailState.VMDetailStateSuspended &&
                            info.DetailState != VMDetailState.VMDetailStatePreSwapin;
            // Idle VMs get the Idle resource text instead of an age.
            UpTime = UpTimeString(info.IsIdle, info.FirstActivationTimeSpan);
            ActiveAppId = info.ActiveAppId;

            if (info.ActiveAppId != kInvalidAppId)
            {
                // When the id equals kInvalidAppId, both ShowActiveAppId and LastActiveAppId keep
                // their defaults on a new object: null and 0.
                ShowActiveAppId = info.ActiveAppId.ToString();
                LastActiveAppId = info.ActiveAppId;                               
            }
            //Else is if launch time.
            AddAppDetail(apps);
            // Fills NetworkStatusCode, the six Ok/No visibilities and the NetworkActive text from
            // the single containment value.
            UpdateNetworkFlags(info.NetworkStatus);

            // Add statistics if desired
            if (withStats)
            {
                DomainId = info.RuntimeStats.FindInt64("id");
                AudioOutput = info.RuntimeStats.FindStr("audio-output");
                // Byte counts become whole mebibytes: 536870912 / 1024 / 1024 gives 512, and
                // 1048575 gives 0 because long division truncates.
                Mem = info.RuntimeStats.FindInt64("mem") / 1024 / 1024;
                BalloonCurrent = info.RuntimeStats.FindInt64("balloon-cur");
                BalloonMin = info.RuntimeStats.FindInt64("balloon-min");
                BalloonMax = info.RuntimeStats.FindInt64("balloon-max");
                PrivateDivergedMemory = info.RuntimeStats.FindInt64("private-mem") / 1024 / 1024;
                LowMem = info.RuntimeStats.FindInt64("lowmem") / 1024 / 1024;
                HighMem = info.RuntimeStats.FindInt64("highmem") / 1024 / 1024;
                OnDemandMemory = info.RuntimeStats.FindInt64("on-demand-mem") / 1024 / 1024;
                TemplateSharedMemory = info.RuntimeStats.FindInt64("template-mem") / 1024 / 1024;
                ZeroMappedMemory = info.RuntimeStats.FindInt64("zero-mem") / 1024 / 1024;
                //VM: for cpu graph:
                UxendmCpuUser = info.RuntimeStats.FindInt64("cpu-user") / 10f;
                // The float divisor keeps the tenth: a stats value of 253 becomes 25.3 rather than
                // 25. The Show strings below format that float with the default format.
                UxendmCpuKernel = info.RuntimeStats.FindInt64("cpu-kernel") / 10f;
                ShowCpuUserPercent = string.Format("{0}", UxendmCpuUser);
                ShowCpuKernelPercent = string.Format("{0}", UxendmCpuKernel);
                // Both totals are read as milliseconds and rendered by ShowDurationMilliseconds.
                ShowCpuKernelTotal = ShowDurationMilliseconds(info.RuntimeStats.FindInt64("cpu-kernel-total-ms"));
                ShowCpuUserTotal = ShowDurationMilliseconds(info.RuntimeStats.FindInt64("cpu-user-total-ms"));
                TemplateStage1 =info.Stage1TemplateName;
                TemplateStage2 = info.Stage2TemplateName;
                IoReads = info.RuntimeStats.FindInt64("io-reads");
                IoWrites = info.RuntimeStats.FindInt64("io-writes");
                TcpConn = info.RuntimeStats.FindInt64("tcp-conn");
                TcpNav = info.RuntimeStats.FindInt64("tcp-nav");
                // The last-packet value is formatted as a millisecond duration, e.g. 3723456
                // becomes "01:02:03.456".
                LastPacket = ShowDurationMilliseconds(info.RuntimeStats.FindInt64("last-packet"));
                Tx = info.RuntimeStats.FindInt64("tx");
                TxNav = info.RuntimeStats.FindInt64("tx-nav");
                Rx = info.RuntimeStats.FindInt64("rx");
                RxNav = info.RuntimeStats.FindInt64("rx-nav");
            }

            // Runs last because it picks its app from Apps and LastActiveAppId and checks
            // BasicState, all of which are set above.
            UpdateThumbnail();
        }

        /// <summary>
        /// Selects this VM's apps from the shared list and derives the app fields from them. With
        /// no apps, only Application and TabCountVisible are set. AppIds, ShowAppIds, TabCount and
        /// the active-app fields are left untouched in that case.
        /// </summary>
        void AddAppDetail(IEnumerable<AppDetail> allApps)
        {
            // Where is deferred. Any, Select and Count below each run the filter over allApps
            // again, and the stored query keeps reading allApps on every later enumeration.
            Apps = allApps.Where(app => app.VmId == VmId);

            if (!Apps.Any())
            {
                Application = ValneMex.Properties.Resources.None;
                TabCountVisible = Visibility.Collapsed;
                return;
            }

            // Also deferred; the ShowAppIds line forces it now, e.g. apps 3 and 7 give "3, 7".
            AppIds = Apps.Select(app => app.AppId);
            ShowAppIds = string.Join(", ", AppIds.Select(id => id.ToString()).ToArray());
            // Counts only the IE, Chrome, Firefox and BLP app types; other app types on the VM add
            // nothing to TabCount.
            TabCount = Apps.Count(app => app.Type == ManageabilityLib.AppType.AppTypeBrowserIE ||
                                         app.Type == ManageabilityLib.AppType.AppTypeBrowserChrome ||
                                         app.Type == ManageabilityLib.AppType.AppTypeBrowserFirefox ||
                                         app.Type == ManageabilityLib.AppType.AppTypeBLP);
            // Prefers the app whose id equals ActiveAppId and falls back to the first app in list
            // order. The fallback also covers ActiveAppId being kInvalidAppId.
            var app = Apps.FirstOrDefault(a => a.AppId == ActiveAppId);
            if (app == null) {
                app = Apps.FirstOrDefault();
            }
            if (app != null) {
                ActiveAppName = app.Name;
                ActiveType = app.Type;
                AppIcon = app.AppIcon;
                Application = app.Application;
                TabCountLabel = app.TabCountLabel;
                // The tab count badge follows whether the chosen app has a TabCountLabel.
                TabCountVisible = Bralara.Helpers.BoolToVisiblity(TabCountLabel != null);
                Location = app.Location;
                LocationLabel = app.LocationLabel;
            }            
        }

        /// <summary>
        /// Decodes the chosen app's thumbnail stream into ThumbnailBitmap. Any exception is caught
        /// and logged with the VmId, and the previous bitmap stays in place.
        /// </summary>
        void UpdateThumbnail()
        {
            try
            {
                // Once the VM is no longer running, an existing bitmap is kept as its final image.
                // A VM that stopped before any bitmap was made still tries to build one.
                if (BasicState != VMBasicState.VMBasicStateRunning && ThumbnailBitmap != null)
                {
                    // Don't throw away our final shot if we don't have another one available
                    return;
                }

                // Apps is null on objects built with the parameterless constructor.
                if (Apps == null)
                {
                    return;
                }

                // Uses LastActiveAppId rather than ActiveAppId. When a later snapshot reports 0 or
                // kInvalidAppId, the thumbnail still follows the last app that was active, as long
                // as it is still in Apps; otherwise it uses the first app.
                var app = Apps.FirstOrDefault(a => a.AppId == LastActiveAppId);
                if (app == null) {
                    app = Apps.FirstOrDefault();
                }
                // Nothing changes when no app is found or it has no stream, so the old bitmap
                // stays.
                if (app != null && app.ThumbnailImageStream != null) {
                    // This dispose is supposed to protect us against some kind of low
                    // memory error that we used to see, but weirdly we don't get a
                    // corresponding PI event when we do hit it.
                    using (Image img = Image.FromStream(app.ThumbnailImageStream)) {
                        // The System.Drawing Image is converted to a WPF BitmapSource inside the
                        // using block and disposed when the block ends.
                        ThumbnailBitmap = Utils.ConvertBitmapToBitmapSource(img as System.Drawing.Bitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs instead of rethrowing, so a failed thumbnail doesn't abort the constructor
                // or UpdateInPlaceWith.
                Utils.LogMsg(string.Format("Couldn't update thumbnail for VMID {0}, due to exception: {1}", VmId, ex));
            }
        }

        /// <summary>
        /// Renders a millisecond count in two forms. At least one day gives days, the singular or
        /// plural resource word and hh:mm:ss, dropping milliseconds: 90061001 ms is 1 day, 1 h, 1
        /// min, 1 s and 1 ms, shown as days 1, then TimeDay, then 01:01:01. Under a day it gives
        /// hh:mm:ss.fff: 3723456 gives "01:02:03.456". The long stats values widen to double on the
        /// way in.
        /// </summary>
        static string ShowDurationMilliseconds(double ms) 
        {
            var time = TimeSpan.FromMilliseconds(ms);
            if (time.Days > 0)
            { 
                return string.Format("{0} {1} {2:00}:{3:00}:{4:00}", 
                                     time.Days, 
                                     time.Days == 1 ? ValneMex.Properties.Resources.TimeDay : ValneMex.Properties.Resources.TimeDays, 
                                     time.Hours, 
                                     time.Minutes, 
                                     time.Seconds);
            }

            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
        }

        /// <summary>
        /// Maps the containment value to three flags. LOW_VALUE turns on internet, HIGH_VALUE
        /// internet plus secure, and INTRANET internet plus intranet. NETWORK_DENIED clears
        /// internetAllowed, so all six icons are driven by false. Any other value leaves all three
        /// flags off with internet still allowed, so the three No icons are driven by true.
        /// </summary>
        void UpdateNetworkFlags(BralaraNetworkContainmentType netstat)
        {
            var internetAllowed = true;
            var internetIsOn = false;
            var secureIsOn = false;
            var intranetIsOn = false;

            switch (netstat) {
            case BralaraNetworkContainmentType.BrCTMT_LOW_VALUE:
                internetIsOn = true;
                break;
            case BralaraNetworkContainmentType.BrCTMT_HIGH_VALUE:
                internetIsOn = true;
                secureIsOn = true;
                break;
            case BralaraNetworkContainmentType.BrCTMT_INTRANET:
                internetIsOn = true;
                intranetIsOn = true;
                break;
            case BralaraNetworkContainmentType.BrCTMT_NETWORK_DENIED:
                internetAllowed = false;
                break;
            }

            NetworkStatusCode = netstat;
            Internet(internetAllowed, internetIsOn);
            Secure(internetAllowed, secureIsOn);
            Intranet(internetAllowed, intranetIsOn);

            // Joins the flags that are on with "/", e.g. HIGH_VALUE gives "internet/secure". When
            // nothing is on, including NETWORK_DENIED, the text is "none".
            var netStatusList = new List<string>();
            if (internetIsOn) { netStatusList.Add("internet"); }
            if (secureIsOn) { netStatusList.Add("secure"); }
            if (intranetIsOn) { netStatusList.Add("intranet"); }
            if (!internetIsOn && !secureIsOn && !intranetIsOn) { netStatusList.Add("none"); }
            NetworkActive = String.Join("/", netStatusList.ToArray());
        }

        /// <summary>
        /// Ok is driven by show and on, No by show and not on. The pair never both gets true, and
        /// both get false when show is false.
        /// </summary>
        void Internet(bool show, bool on)
        {
            InternetOkVisible = Helpers.BoolToVisiblity(show && on);
            InternetNoVisible = Helpers.BoolToVisiblity(show && !on);
        }

        /// <summary>
        /// Same pairing as Internet, for the secure icons.
        /// </summary>
        void Secure(bool show, bool on)
        {
            SecureOkVisible = Helpers.BoolToVisiblity(show && on);
            SecureNoVisible = Helpers.BoolToVisiblity(show && !on);
        }

        /// <summary>
        /// Same pairing as Internet, for the intranet icons.
        /// </summary>
        void Intranet(bool show, bool on)
        {
            IntranetOkVisible = Helpers.BoolToVisiblity(show && on);
            IntranetNoVisible = Helpers.BoolToVisiblity(show && !on);
        }

        /// <summary>
        /// Idle wins over age. From one day up, the format matches the day form of
        /// ShowDurationMilliseconds. Below a day it is hh:mm:ss with no milliseconds, e.g. 2 h 5
        /// min 9 s gives "02:05:09".
        /// </summary>
        static string UpTimeString(bool idle, TimeSpan age)
        {
            string result;

            if (idle)
            {
                result = Properties.Resources.Idle;
            }
            else if (age.Days > 0)
            {
                result = string.Format("{0} {1} {2:00}:{3:00}:{4:00}", 
                                       age.Days, 
                                       age.Days == 1 ? ValneMex.Properties.Resources.TimeDay : ValneMex.Properties.Resources.TimeDays, 
                                       age.Hours, 
                                       age.Minutes, 
                                       age.Seconds);
            }
            else
            {
                result = string.Format("{0:00}:{1:00}:{2:00}", age.Hours, age.Minutes, age.Seconds);
            }

            return result;
        }

        /// <summary>
        /// Identity is VmId only; other must be non-null.
        /// </summary>
        public bool Matches(VmDetail other)
        {
            return this.VmId == other.VmId;
        }

        /// <summary>
        /// Updates any fields on this VM that are expensive to generate but which we've changed
        /// since it was last updated.
        /// </summary>
        public void UpdateBeforeAdding()
        {
            // Rebuilds the thumbnail from the current Apps, BasicState and LastActiveAppId, so it
            // is only as fresh as those fields.
            UpdateThumbnail();
        }

        /// <summary>
        /// Provides an in-place update of this VmDetail with the values in the other one.
        /// 
        /// This is written so that the prisoners never see any "blank" fields.
        /// </summary>
        public void UpdateInPlaceWith(VmDetail other)
        {
            // Basic VM and Launch State
            VmName = other.VmName;            
            // VmId is left as it is, so other should be a snapshot for which Matches returns true.
            DomainId = other.DomainId;
            // BasicState is merged before UpdateThumbnail runs at the end, so a VM that just
            // stopped running keeps the bitmap it already had.
            BasicState = other.BasicState;            
            DetailState = other.DetailState;
            State = other.State;
            ShowThumbnail = other.ShowThumbnail;
            UpTime = other.UpTime;

            // App
            ActiveAppId = other.ActiveAppId;
            // Both active-id fields are copied as they are, so ShowActiveAppId can become null
            // when other had no valid active app.
            ShowActiveAppId = other.ShowActiveAppId;
            // LastActiveAppId only moves to a real id. A 0 (the default on a snapshot that never
            // saw a valid id) and kInvalidAppId both leave the previous value, which
            // UpdateThumbnail then keeps using.
            if (other.LastActiveAppId != 0)
            {
                if (other.LastActiveAppId != kInvalidAppId)
                {
                    LastActiveAppId = other.LastActiveAppId;
                }
            }

            TabCount = other.TabCount;
            // A snapshot built by the constructor carries its own new query object, which never
            // equals the stored one. Apps therefore raises PropertyChanged on each merge of such a
            // snapshot.
            Apps = other.Apps;
            AppIds = other.AppIds;
            ShowAppIds = other.ShowAppIds;
            ActiveAppName = other.ActiveAppName;
            ActiveType = other.ActiveType;
            AppIcon = other.AppIcon;
            Application = other.Application;
            TabCountLabel = other.TabCountLabel;
            TabCountVisible = other.TabCountVisible;
            Location = other.Location;
            LocationLabel = other.LocationLabel;

            // Networking
            InternetOkVisible = other.InternetOkVisible;
            InternetNoVisible = other.InternetNoVisible;
            IntranetOkVisible = other.IntranetOkVisible;
            IntranetNoVisible = other.IntranetNoVisible;
            SecureOkVisible = other.SecureOkVisible;
            SecureNoVisible = other.SecureNoVisible;
            NetworkActive = other.NetworkActive;
            // The visibilities are copied rather than recomputed, so they stay consistent with
            // other's NetworkStatusCode.
            NetworkStatusCode = other.NetworkStatusCode;

            // Audio
            AudioOutput = other.AudioOutput;

            // Memory
            Mem = other.Mem;
            BalloonCurrent = other.BalloonCurrent;
            BalloonMin = other.BalloonMin;
            BalloonMax = other.BalloonMax;
            PrivateDivergedMemory = other.PrivateDivergedMemory;
            LowMem = other.LowMem;
            HighMem = other.HighMem;
            OnDemandMemory = other.OnDemandMemory;
            TemplateSharedMemory = other.TemplateSharedMemory;
            ZeroMappedMemory = other.ZeroMappedMemory;
            //VM CPU Utilization:
            UxendmCpuUser = other.UxendmCpuUser;
            UxendmCpuKernel = other.UxendmCpuKernel;
            ShowCpuKernelPercent = other.ShowCpuKernelPercent ;
            ShowCpuUserPercent = other.ShowCpuUserPercent;
            ShowCpuKernelTotal = other.ShowCpuKernelTotal ;
            ShowCpuUserTotal = other.ShowCpuUserTotal ;
            TemplateStage1 = other.TemplateStage1;
            TemplateStage2 = other.TemplateStage2;
            IoReads = other.IoReads;
            IoWrites = other.IoWrites;
            LastPacket = other.LastPacket;
            Tx = other.Tx;
            TxNav = other.TxNav;
            Rx = other.Rx;
            RxNav = other.RxNav;
            TcpConn = other.TcpConn;
            TcpNav = other.TcpNav;

            // Update the thumbnail last since it can be expensive to generate
            UpdateThumbnail();
        }

        /// <summary>
        /// Each ColumnDesc pairs a property name of this class, spelled exactly as declared, with a
        /// label and tooltip from the invariant resources. Keep these strings in step when renaming
        /// a property. The list is returned in this order, with VmId both first and last.
        /// </summary>
        public static IEnumerable<ColumnDesc> ActivityColumnDescriptions()
        {
            var cols = new List<ColumnDesc>()
            {
                new ColumnDesc("VmId",             Properties.InvariantResources.ColumnDescVMID,        Properties.InvariantResources.ColumnDescVMIDTip),
                new ColumnDesc("DomainId",         Properties.InvariantResources.ColumnDescDomainId,    Properties.InvariantResources.ColumnDescDomainIdTip),
                new ColumnDesc("State",            Properties.InvariantResources.ColumnDescState,       Properties.InvariantResources.ColumnDescStateTip), 
                new ColumnDesc("UpTime",           Properties.InvariantResources.ColumnDescUptime,      Properties.InvariantResources.ColumnDescUptimeTip),
                new ColumnDesc("ShowAppIds",       Properties.InvariantResources.ColumnDescAppIds,      Properties.InvariantResources.ColumnDescAppIdsTip),
                new ColumnDesc("ShowActiveAppId",  Properties.InvariantResources.ColumnDescActiveAppId, Properties.InvariantResources.ColumnDescActiveAppIdTip),
                new ColumnDesc("Application",      Properties.InvariantResources.ColumnDescType,        Properties.InvariantResources.ColumnDescTypeTip),
                new ColumnDesc("Location",         Properties.InvariantResources.ColumnDescName,        Properties.InvariantResources.ColumnDescNameTip),                                
                new ColumnDesc("AudioOutput",      Properties.InvariantResources.ColumnDescAudio      , Properties.InvariantResources.ColumnDescAudioTip),
                new ColumnDesc("NetworkActive",    Properties.InvariantResources.ColumnDescNetworking , Properties.InvariantResources.ColumnDescNetworkingTip),
                new ColumnDesc("NetworkStatusCode",Properties.InvariantResources.ColumnDescNetworkStatusCode,  Properties.InvariantResources.ColumnDescNetworkStatusCodeTip),
                new ColumnDesc("IoWrites",         Properties.InvariantResources.ColumnDescIOWrites,     Properties.InvariantResources.ColumnDescIOWritesTip),
                new ColumnDesc("IoReads",          Properties.InvariantResources.ColumnDescIOReads,      Properties.InvariantResources.ColumnDescIOReadsTip),
                new ColumnDesc("TcpNav",           Properties.InvariantResources.ColumnDescTcpNav,       Properties.InvariantResources.ColumnDescTcpNavTip),
                new ColumnDesc("TcpConn",          Properties.InvariantResources.ColumnDescTcpConn,      Properties.InvariantResources.ColumnDescTcpConnTip),
                new ColumnDesc("LastPacket",       Properties.InvariantResources.ColumnDescLastPacket,   Properties.InvariantResources.ColumnDescLastPacketTip),
                new ColumnDesc("TxNav",            Properties.InvariantResources.ColumnDescTxNav,        Properties.InvariantResources.ColumnDescTxNavTip),
                new ColumnDesc("RxNav",            Properties.InvariantResources.ColumnDescRxNav,        Properties.InvariantResources.ColumnDescRxNavTip),
                new ColumnDesc("Tx",               Properties.InvariantResources.ColumnDescTx,           Properties.InvariantResources.ColumnDescTxTip),
                new ColumnDesc("Rx",               Properties.InvariantResources.ColumnDescRx,           Properties.InvariantResources.ColumnDescRxTip),
                new ColumnDesc("VmId",             Properties.InvariantResources.ColumnDescVMID,         Properties.InvariantResources.ColumnDescVMIDTip)
            };                                                    

            return cols;
        }

        /// <summary>
        /// Builds the list in three parts so that LowMem and HighMem sit between the memory fields
        /// and Mem. They are added only where IntPtr.Size is 4, that is, in a 32-bit process; in a
        /// 64-bit process those properties are filled but not listed.
        /// </summary>
        public static IEnumerable<ColumnDesc> MemoryColumnDescriptions()
        {
            var cols = new List<ColumnDesc>()
            {
                new ColumnDesc("VmId",               Properties.InvariantResources.ColumnDescVMID,              Properties.InvariantResources.ColumnDescVMIDTip),
                new ColumnDesc("DomainId",           Properties.InvariantResources.ColumnDescDomainId,          Properties.InvariantResources.ColumnDescDomainIdTip), 
                new ColumnDesc("State",              Properties.InvariantResources.ColumnDescState,             Properties.InvariantResources.ColumnDescStateTip), 
                new ColumnDesc("BalloonCurrent",     Properties.InvariantResources.ColumnDescBalloon,           Properties.InvariantResources.ColumnDescBalloonTip), 
                new ColumnDesc("BalloonMin",         Properties.InvariantResources.ColumnDescBalloonMin,        Properties.InvariantResources.ColumnDescBalloonMinTip), 
                new ColumnDesc("BalloonMax",         Properties.InvariantResources.ColumnDescBalloonMax,        Properties.InvariantResources.ColumnDescBalloonMaxTip),
                new ColumnDesc("PrivateDivergedMemory",   Properties.InvariantResources.ColumnDescPrivateDiverged,   Properties.InvariantResources.ColumnDescPrivateDivergedTip), 
                new ColumnDesc("OnDemandMemory",     Properties.InvariantResources.ColumnDescOnDemand,          Properties.InvariantResources.ColumnDescOnDemandTip),
                new ColumnDesc("TemplateSharedMemory", Properties.InvariantResources.ColumnDescTemplateShared, Properties.InvariantResources.ColumnDescTemplateSharedTip),
                new ColumnDesc("ZeroMappedMemory",   Properties.InvariantResources.ColumnDescZeroMapped,        Properties.InvariantResources.ColumnDescZeroMappedTip)
            };
            
            if (IntPtr.Size == 4)
            {
                cols.AddRange(new List<ColumnDesc>
                {
                    new ColumnDesc("LowMem",                 Properties.InvariantResources.ColumnDescLowmem,            Properties.InvariantResources.ColumnDescLowmemTip), 
                    new ColumnDesc("HighMem",                Properties.InvariantResources.ColumnDescHighmem,           Properties.InvariantResources.ColumnDescHighmemTip)
                });
            }
                
            // Mem and the CPU and template columns follow, ending with VmId as in the activity
            // list.
            cols.AddRange(new List<ColumnDesc>
            {
                new ColumnDesc("Mem",                    Properties.InvariantResources.ColumnDescVMMem,          Properties.InvariantResources.ColumnDescVMMemTip), 
                new ColumnDesc("ShowCpuKernelPercent",   Properties.InvariantResources.ColumnDescCpuKernel,      Properties.InvariantResources.ColumnDescCpuKernelTip), 
                new ColumnDesc("ShowCpuUserPercent",     Properties.InvariantResources.ColumnDescCpuUser,        Properties.InvariantResources.ColumnDescCpuUserTip), 
                new ColumnDesc("ShowCpuKernelTotal",     Properties.InvariantResources.ColumnDescCpuKernelTotal,  Properties.InvariantResources.ColumnDescCpuKernelTotalTip), 
                new ColumnDesc("ShowCpuUserTotal",       Properties.InvariantResources.ColumnDescCpuUserTotal,    Properties.InvariantResources.ColumnDescCpuUserTotalTip), 
                new ColumnDesc("TemplateStage1",         Properties.InvariantResources.ColumnDescTemplateStage1,    Properties.InvariantResources.ColumnDescTemplateStage1Tip),
                new ColumnDesc("TemplateStage2",         Properties.InvariantResources.ColumnDescTemplateStage2,    Properties.InvariantResources.ColumnDescTemplateStage2Tip),
                new ColumnDesc("VmId",                   Properties.InvariantResources.ColumnDescVMID,              Properties.InvariantResources.ColumnDescVMIDTip)
            });            

            return cols;
        }
    }
}
