using System;
using System.Collections.Generic;
using Bralara;

namespace ValneMex
{
    public class IxvoVelRuntimeStat
    {
        public String Name { get; private set; }
        public object Value { get; private set; }

        public IxvoVelRuntimeStat(ManageabilityLib.MicroVMInfoRuntimeStat stat)
        {
            Name = stat.name;
            Value = stat.value;
        }
    } // class IxvoVelRuntimeStat

    public class IxvoVelRuntimeStats
    {
        public int Count { get; private set; }
        public List<IxvoVelRuntimeStat> Stats { get; private set; }

        public IxvoVelRuntimeStats(ManageabilityLib.MicroVMInfoRuntimeStats runtimeStats)
        {
            Count = runtimeStats.count;
            Stats = new List<IxvoVelRuntimeStat>();

            int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ManageabilityLib.MicroVMInfoRuntimeStat));
            if (runtimeStats.stats != IntPtr.Zero)
            {
                for (int i = 0; i < runtimeStats.count; ++i)
                {
                    ManageabilityLib.MicroVMInfoRuntimeStat unmanagedStat =
                        (ManageabilityLib.MicroVMInfoRuntimeStat)System.Runtime.InteropServices.Marshal.PtrToStructure(
                            new IntPtr(runtimeStats.stats.ToInt64() + (structSize * i)), 
                            typeof(ManageabilityLib.MicroVMInfoRuntimeStat));
                    Stats.Add(new IxvoVelRuntimeStat(unmanagedStat));
                }
            }
        }

        private object Find(string name)
        {
            IxvoVelRuntimeStat result = Stats.Find(
                delegate(IxvoVelRuntimeStat elem)
                {
                    return elem.Name == name;
                }
                );
            return (result != null) ? result.Value : null;
        }

        public Int64 FindInt64(string name)
        {
            object val = Find(name);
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
            return string.Empty;
        }
    } // class IxvoVelRuntimeStats
}
