/*
 * Copies counts of created VMs, opened documents and opened pages from
 * ManageabilityLib.MicroVMStatistics into read-only properties, with a bracketed ToString for
 * logging.
 */
using System;

namespace ValneMex
{
    public class BrMicroVMStatistics
    {
        public Int64 VMsCreated { get; private set; }
        public Int64 DocsOpened { get; private set; }
        public Int64 PagesOpened { get; private set; }

        public BrMicroVMStatistics(ManageabilityLib.MicroVMStatistics data)
        {
            VMsCreated = data.vmsCreated;
            DocsOpened = data.documentsOpened;
            PagesOpened = data.pagesOpened;
        }

        public override String ToString()
        {
            String str = "[";
            str += "VMsCreated: " + VMsCreated;
            str += ", DocsOpened: " + DocsOpened;
            str += ", PagesOpened: " + PagesOpened;
            // Output looks like "ValneMex.BrMicroVMStatistics[VMsCreated: 3, DocsOpened: 1,
            // PagesOpened: 12]".
            return base.ToString() + str + "]";
        }
    } // class BrMicroVMStatistics
}
