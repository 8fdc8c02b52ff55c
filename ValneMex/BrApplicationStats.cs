/*
 * Turns a native ApplicationStats record into managed objects. The constructor reads two unmanaged
 * struct arrays through their pointers, wraps each element in a Br wrapper type, and keeps the
 * results in private lists that callers see only through read-only views. All copying happens
 * once, in the constructor, and nothing in the class changes the lists afterwards.
 */
using System;
using System.Collections.Generic;
using ManageabilityLib;

namespace ValneMex {
  public class BrApplicationStats {
    public BrMicroVMStatistics MicroVMStatistics { get; private set; }

    readonly List<BrAppInfo> mAppInfoList = new List<BrAppInfo>();
    System.Collections.ObjectModel.ReadOnlyCollection<BrAppInfo> mRoAppInfoList;
    /// <summary>
    /// The view is created on first access and wraps the list itself, so it shows the list's
    /// contents without copying them.
    /// </summary>
    public System.Collections.ObjectModel.ReadOnlyCollection<BrAppInfo> AppInfoList
    {
      get
      {
        if(mRoAppInfoList == null)
          mRoAppInfoList = new System.Collections.ObjectModel.ReadOnlyCollection<BrAppInfo>(mAppInfoList);
        return mRoAppInfoList;
      }
    }

    readonly List<BrMicroVMInfo> mVmInfoList = new List<BrMicroVMInfo>();
    System.Collections.ObjectModel.ReadOnlyCollection<BrMicroVMInfo> mRoVmInfoList;
    public System.Collections.ObjectModel.ReadOnlyCollection<BrMicroVMInfo> VMInfoList
    {
      get
      {
        if(mRoVmInfoList == null)
          mRoVmInfoList = new System.Collections.ObjectModel.ReadOnlyCollection<BrMicroVMInfo>(mVmInfoList);
        return mRoVmInfoList;
      }
    }

    public BrApplicationStats(ApplicationStats stats) {
      MicroVMStatistics = new BrMicroVMStatistics(stats.vmsStats);

      // A zero pointer leaves the list empty, whatever appInfoListLength says.
      if(stats.appInfoList != IntPtr.Zero) {
        int szAppInfo = System.Runtime.InteropServices.Marshal.SizeOf(typeof(AppInfo));

        for(int i = 0; i < stats.appInfoListLength; ++i) {
          // Element i lies i struct-sizes past the array start, so with a 32-byte struct, element
          // 3 is read from start + 96. The base address is taken as a 64-bit value so it is not
          // truncated in a 64-bit process.
          AppInfo rawAppInfo = (AppInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(stats.appInfoList.ToInt64() + szAppInfo * i), typeof(AppInfo));
          mAppInfoList.Add(new BrAppInfo(rawAppInfo));
        }
      }

      // The VM array is read the same way, and a zero pointer also leaves its list empty.
      if(stats.vmInfoList != IntPtr.Zero) {
        int szMicroVMInfo = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MicroVMInfo));

        for(int i = 0; i < stats.vmInfoListLength; ++i) {
          MicroVMInfo rawMicroVMInfo = (MicroVMInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(new IntPtr(stats.vmInfoList.ToInt64() + szMicroVMInfo * i), typeof(MicroVMInfo));
          mVmInfoList.Add(new BrMicroVMInfo(rawMicroVMInfo));
        }
      }
    }


    public override String ToString() {
      var string_value = "[";

      string_value += ("MicroVMStatistics: " + MicroVMStatistics);

      string_value += ", AppInfoList( ";
      foreach(var appInfo in AppInfoList) {
        string_value += appInfo.ToString() + ", ";
      }
      string_value += "), VMInfoList( ";
      foreach(var vmInfo in VMInfoList) {
        string_value += vmInfo.ToString() + ", ";
      }
      string_value += ")";

      // The result begins with the type name from base.ToString, and every listed item is followed
      // by ", ", including the last one.
      return base.ToString() + string_value + "]";
    }
  }
}
