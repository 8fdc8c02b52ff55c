using System.Text;         //For StringBuilder

/// <summary>
/// Component: All Componentes
/// Summary: Set the version number.
/// </summary>
public class vSentryVersion
{
    /// <summary>The version of this build in %MAJOR%.%MINOR%.%REVISION%.%BUILDNO% format.
    /// Is is highly recommended that tools parsing this code do not try to interpret the value other than by tokens .</summary>
    public const string version = "4.0.4.511";

    /// <summary>This build type (i.e. test) or '' if not defined</summary>
    public const string type = "";
}
