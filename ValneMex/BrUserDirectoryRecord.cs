/*
 * Copies a user's name, domain and four per-user application-data directory paths from a
 * ManageabilityLib.UserDirectoryRecordCOM into read-only string properties.
 */
using Bralara;

namespace ValneMex
{
    public class BrUserDirectoryRecord
    {
        public string UserName { get; private set; }
        public string DomainName { get; private set; }
        public string LocalAppData { get; private set; }
        public string LocalLowAppData { get; private set; }
        public string LocalBrAppData { get; private set; }
        public string LocalLowBrAppData { get; private set; }

        /// <summary>
        /// Values are copied as they are; nothing here checks them for null or validates the paths.
        /// </summary>
        public BrUserDirectoryRecord(ManageabilityLib.UserDirectoryRecordCOM record)
        {
            UserName = record.user_name;
            DomainName = record.domain_name;
            LocalAppData = record.local_appdata;
            LocalLowAppData = record.locallow_appdata;
            LocalBrAppData = record.local_br_appdata;
            LocalLowBrAppData = record.locallow_br_appdata;
        }
    }
}
