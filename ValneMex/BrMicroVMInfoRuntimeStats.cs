/*
 * Turns a count and an unmanaged pointer to a packed array of runtime-stat structs into a list of
 * name/value pairs. Typed lookups by name read from that list and return the first entry with a
 * matching name. When the name is absent, or the value has a different type, they fall back to 0
 * or an empty string. A type mismatch also writes a verbose log message.
 */
using System;
using System.Collections.Generic;
using Bralara;

namespace ValneMex
{
    public class BrMicroVMInfoRuntimeStat
    {
        public String Name { get; private set; }
        /// <summary>
        /// Boxed value as marshalled from the unmanaged struct; its runtime type decides which Find
        /// method can read it.
        /// </summary>
        public object Value { get; private set; }

        public BrMicroVMInfoRuntimeStat(ManageabilityLib.MicroVMInfoRuntimeStat stat)
        {
            Name = stat.name;
            Value = stat.value;
        }
    } // class BrMicroVMInfoRuntimeStat

    public class BrMicroVMInfoRuntimeStats
    {
        /// <summary>
        /// Taken directly from the source count, so it can be non-zero while Stats is empty, which
        /// happens when the pointer is null.
        /// </summary>
        public int Count { get; private set; }
        public List<BrMicroVMInfoRuntimeStat> Stats { get; private set; }

        public BrMicroVMInfoRuntimeStats(ManageabilityLib.MicroVMInfoRuntimeStats runtimeStats)
        {
            Count = runtimeStats.count;
            Stats = new List<BrMicroVMInfoRuntimeStat>();

            // Elements are read as contiguous structs, using the marshalled size as the stride.
            // Element i sits at stats + i * structSize, so with 24-byte structs element 2 is at
            // offset 48.
            int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ManageabilityLib.MicroVMInfoRuntimeStat));
            // A null pointer gives an empty list instead of a read from address zero.
            if (runtimeStats.stats != IntPtr.Zero)
            {
                for (int i = 0; i < runtimeStats.count; ++i)
                {
                    ManageabilityLib.MicroVMInfoRuntimeStat unmanagedStat =
                        (ManageabilityLib.MicroVMInfoRuntimeStat)System.Runtime.InteropServices.Marshal.PtrToStructure(
                            new IntPtr(runtimeStats.stats.ToInt64() + (structSize * i)), 
                            typeof(ManageabilityLib.MicroVMInfoRuntimeStat));
                    Stats.Add(new BrMicroVMInfoRuntimeStat(unmanagedStat));
                }
            }
        }

        /// <summary>
        /// Linear search that returns the value of the first match, or null when nothing matches. A
        /// stored null value therefore looks the same as a missing name.
        /// </summary>
        private object Find(string name)
        {
            BrMicroVMInfoRuntimeStat result = Stats.Find(
                delegate(BrMicroVMInfoRuntimeStat elem)
                {
                    return elem.Name == name;
                }
                );
            return (result != null) ? result.Value : null;
        }

        public Int64 FindInt64(string name)
        {
            object val = Find(name);
            // Both 32-bit and 64-bit boxed integers are accepted and widened to Int64. Other
            // numeric types, such as double, are logged and give 0.
            if (val is int)
            {
                return (int)val;
            }
            else if (val is Int64)
            {
                return (Int64)val;
            }
            else if (val != null)
            {
                Log.DefaultLog().Verbose(string.Format("Unable to read '{0}' of type '{1}' as Int64", name, val.GetType()));
            }
            return 0;
        }

        public double FindDouble(string name)
        {
            object val = Find(name);
            // Only a boxed double is read; an integer value is not converted and goes to the
            // logging branch.
            if (val is double)
            {
                return (double)val;
            }
            else if (val != null)
            {
                Log.DefaultLog().Verbose(string.Format("Unable to read '{0}' of type '{1}' as Double", name, val.GetType()));
            }
            return 0;
        }

        public string FindStr(string name)
        {
            object val = Find(name);
            if (val is string)
            {
                return (string)val;
            }
            else if (val != null)
            {
                Log.DefaultLog().Verbose(string.Format("Unable to read '{0}' of type '{1}' as string", name, val.GetType()));
            }
            // A missing or wrongly typed value gives an empty string, never null.
            return string.Empty;
        }
    } // class BrMicroVMInfoRuntimeStats
}
