/*
 * Holds one row of a system-information display for WPF data binding: a label, a value, and a
 * supported, warning or not-supported verdict with a matching brush. Every settable property goes
 * through OnPropertyUpdate, which stores the value and raises PropertyChanged only when it
 * actually differs. Setting IsSupported also rewrites SupportedColor and DisplaySupported, so
 * bound views update all three together.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using ValneMex.Properties;

namespace ValneMex
{
    public class SystemInfoEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string mDisplaykey;
        public string DisplayKey { get { return mDisplaykey; }
                                   set { OnPropertyUpdate(ref mDisplaykey, value, "DisplayKey"); } }
        private string mDisplayValue;
        public string DisplayValue { get { return mDisplayValue; }
                                     set { OnPropertyUpdate(ref mDisplayValue, value, "DisplayValue"); } }

        private string mDisplaySupported;
        public string DisplaySupported { get { return mDisplaySupported; }
                                         set { OnPropertyUpdate(ref mDisplaySupported, value, "DisplaySupported"); } }
        private bool mIsSupported;
        public bool IsSupported { get { return mIsSupported; }
                                  set { if (value == true)
                                        {
                                            // True becomes a warning only for software that is
                                            // absent and not a soft requirement. For example,
                                            // Available false, IsSoftware true and SoftRequirement
                                            // false gives orange with the warning text, while the
                                            // same entry with SoftRequirement true gives green
                                            // with OK.
                                            if (this.Available == false && this.IsSoftware == true && this.SoftRequirement == false)
                                            {
                                                this.SupportedColor = Brushes.Orange;
                                                this.DisplaySupported = Resources.Warning;
                                            }
                                            else
                                            {
                                                this.SupportedColor = Brushes.Green;
                                                this.DisplaySupported = Resources.OK;
                                            }
                                        }
                                        else
                                        {
                                            this.SupportedColor = Brushes.Red;
                                            this.DisplaySupported = Resources.NotSupported;
                                        }
                                        // Runs after the brush and text are set, so by the time
                                        // IsSupported listeners are notified, the matching
                                        // SupportedColor and DisplaySupported are already in
                                        // place.
                                        OnPropertyUpdate(ref mIsSupported, value, "IsSupported");
                                   } }

        private Brush mSupportedColor;
        public Brush SupportedColor { get { return mSupportedColor; }
                                      private set { OnPropertyUpdate(ref mSupportedColor, value, "SupportedColor"); } }

        public bool IsSoftware { get; private set; }
        public bool Available { get; private set; }
        public bool SoftRequirement { get; private set; }

        public SystemInfoEntry(string displayKey, string displayValue, bool software, bool softRequirement)
        {
            this.DisplayKey = displayKey;
            this.IsSoftware = software;
            // A null value marks the item as missing: software reads as not installed, anything
            // else as not available.
            if (displayValue == null)
            {
                this.Available = false;
                this.DisplayValue = (this.IsSoftware) ? Resources.NotInstalled : Resources.NotAvailable;
            }
            else
            {
                this.Available = true;
                this.DisplayValue = displayValue;
            }
            this.SoftRequirement = softRequirement;
            // Must come last, because the setter reads Available, IsSoftware and SoftRequirement;
            // assigned any later, they would still be false when the verdict is chosen.
            this.IsSupported = true; 
        }

        public string GetLabelAndDescription()
        {
            return DisplayKey + ": " + DisplayValue;
        }

        private void OnPropertyUpdate<T>(ref T old, T val, string name)
        {
            // A change is null to non-null, non-null to null, or two values that Equals reports as
            // different. The third test is reached only when the second failed, so val is non-null
            // whenever Equals is called.
            bool changed = ((old == null && val != null) ||
                            (val == null && old != null) ||
                            (old != null && !val.Equals(old)));
            old = val;
            if (changed)
            {
                OnPropertyChanged(name);
            }
        }

        private void OnPropertyChanged(string info) {
            // Copies the delegate to a local so that a handler unsubscribing on another thread
            // between the null test and the call cannot leave it null.
            var temp = PropertyChanged;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
