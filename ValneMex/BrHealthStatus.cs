/*
 * Holds an immutable health reading, made of a health level plus an optional warning or disabled
 * reason, and turns it into localized short and detail display strings. Each constructor sets one
 * input and resets the other reason to None, so at most one reason is ever non-None. Matches
 * compares two readings value by value.
 */
using ValneMex.Properties;

namespace ValneMex
{
    public class BrHealthStatus
    {
        public BrHealth Health { get; private set; }
        public BrHealthWarningReason WarningReason { get; private set; }
        public BrHealthDisabledReason DisabledReason { get; private set; }

        /// <summary>
        /// Only the Disabled level looks at a reason: it picks the unlicensed label when
        /// DisabledReason is Unlicensed. WarningReason never changes the text. Error and any value
        /// without a case share the error label, so a new health value displays as an error until a
        /// case is added.
        /// </summary>
        public string ShortDisplayString
        {
            get
            {
                switch (Health)
                {
                    case BrHealth.Functional:
                        return Resources.HealthShortLabel_Functional;
                    case BrHealth.Warnings:
                        return Resources.HealthShortLabel_Warnings;
                    case BrHealth.MaintenanceRunning:
                        return Resources.HealthShortLabel_MaintenanceRunning;
                    case BrHealth.Maintenance:
                        return Resources.HealthShortLabel_Maintenance;
                    case BrHealth.Disabled:
                        return (DisabledReason == BrHealthDisabledReason.Unlicensed)
                            ? Resources.HealthShortLabel_DisabledUnlicensed
                            : Resources.HealthShortLabel_Disabled;
                    case BrHealth.Error:
                    default:
                        return Resources.HealthShortLabel_Error;
                }
            }
        }

        /// <summary>
        /// Makes the same choices as ShortDisplayString but returns the detail resources, so the
        /// two strings always describe the same case.
        /// </summary>
        public string DetailDisplayString
        {
            get
            {
                switch (Health)
                {
                    case BrHealth.Functional:
                        return Resources.HealthDetailLabel_Functional;
                    case BrHealth.Warnings:
                        return Resources.HealthDetailLabel_Warnings;
                    case BrHealth.MaintenanceRunning:
                        return Resources.HealthDetailLabel_MaintenanceRunning;
                    case BrHealth.Maintenance:
                        return Resources.HealthDetailLabel_Maintenance;
                    case BrHealth.Disabled:
                        return (DisabledReason == BrHealthDisabledReason.Unlicensed)
                            ? Resources.HealthDetailLabel_DisabledUnlicensed
                            : Resources.HealthDetailLabel_Disabled;
                    case BrHealth.Error:
                    default:
                        return Resources.HealthDetailLabel_Error;
                }
            }
        }

        public bool IsDisabledUnlicensed
        {
            get { return Health == BrHealth.Disabled && DisabledReason == BrHealthDisabledReason.Unlicensed; }
        }

        public BrHealthStatus(BrHealth health)
        {
            this.Health = health;
            this.WarningReason = BrHealthWarningReason.None;
            this.DisabledReason = BrHealthDisabledReason.None;
        }

        /// <summary>
        /// Always sets Health to Warnings, so a warning reason can be recorded only together with
        /// that level.
        /// </summary>
        public BrHealthStatus(BrHealthWarningReason reason)
        {
            this.Health = BrHealth.Warnings;
            this.WarningReason = reason;
            this.DisabledReason = BrHealthDisabledReason.None;
        }

        /// <summary>
        /// Always sets Health to Disabled, which is the only level that the display strings and
        /// IsDisabledUnlicensed check DisabledReason for.
        /// </summary>
        public BrHealthStatus(BrHealthDisabledReason reason)
        {
            this.Health = BrHealth.Disabled;
            this.WarningReason = BrHealthWarningReason.None;
            this.DisabledReason = reason;
        }

        /// <summary>
        /// Compares all three values, so two readings match only when the health and both reasons
        /// are equal; null never matches. Equals is not overridden, so == between two instances
        /// still compares references.
        /// </summary>
        public bool Matches(BrHealthStatus other)
        {
            if (other == null)
            {
                return false;
            }
            if (this.Health != other.Health)
            {
                return false;
            }
            if (this.WarningReason != other.WarningReason)
            {
                return false;
            }
            if (this.DisabledReason != other.DisabledReason)
            {
                return false;
            }
            return true;
        }
    }
}
