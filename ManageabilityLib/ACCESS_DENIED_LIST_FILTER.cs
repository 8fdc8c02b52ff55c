/*
 * Lists three consecutive filter values, 0 to 2, for choosing one kind of access-denied list
 * entry.
 */
namespace ManageabilityLib {
    using System;
    using System.Runtime.InteropServices;

    [Guid("49291E13-3F07-43C5-8531-DF4828AF304A")]
    public enum ACCESS_DENIED_LIST_FILTER {
        FILTER_FILE = 0x00000000,
        FILTER_EXE = 0x00000001,
        FILTER_RECENT_LIST = 0x00000002,
    }
}
