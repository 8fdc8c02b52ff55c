/*
 * Copies an application record from ManageabilityLib.AppInfo into read-only properties. If the
 * record carries a COM thumbnail stream, it is wrapped in a managed Stream. ToString gives a
 * bracketed dump for logging.
 */
using System;

namespace ValneMex
{
    public class BrAppInfo
    {
        public String AppDisplayName { get; private set; }
        public Int64 AppId { get; private set; }
        public ManageabilityLib.AppType Type { get; private set; }
        public Int64 VMId { get; private set; }
        public Int64 ProxyId { get; private set; }
        public ManageabilityLib.ProxyState ProxyState { get; private set; }
        public String AppExePath { get; private set; }
        public String AppExePrettyName { get; private set; }
        /// <summary>
        /// Null when the source thumbnail is not a COM IStream; otherwise a ComStreamWrapper
        /// holding an in-memory copy read during construction.
        /// </summary>
        public System.IO.Stream ThumbnailImageStream { get; private set; }

        public BrAppInfo(ManageabilityLib.AppInfo data)
        {
            AppDisplayName = data.appDisplayName;
            AppId = data.appId;
            Type = data.AppType;
            VMId = data.vmId;
            ProxyId = data.proxyId;
            ProxyState = data.ProxyState;
            AppExePath = data.appExeFullPath;
            AppExePrettyName = data.appExePrettyName;

            // The `as` cast gives null for a null thumbnail or for any object that does not
            // implement IStream, so no exception is thrown here.
            System.Runtime.InteropServices.ComTypes.IStream stream = data.thumbnailImage as System.Runtime.InteropServices.ComTypes.IStream;
            ThumbnailImageStream = (stream != null) ? new ComStreamWrapper(stream) : null;
        }

        public override String ToString()
        {
            String str = "[";
            str += "AppDisplayName: " + AppDisplayName;
            str += ", AppId: " + AppId;
            str += ", Type: " + Type;
            str += ", VMId: " + VMId;
            str += ", ProxyId: " + ProxyId;
            str += ", ProxyState: " + ProxyState;
            // base.ToString() adds the type name as a prefix, e.g.
            // "ValneMex.BrAppInfo[AppDisplayName: ..., AppId: 7, ...]"; the exe path, pretty name
            // and thumbnail are left out.
            return base.ToString() + str + "]";
        }
     } // class BrAppInfo
}
