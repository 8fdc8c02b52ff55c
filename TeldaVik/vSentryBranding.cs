/// <summary>
/// Component: All Componentes
/// Summary: Set branding names.
/// </summary>
public class vSentryBranding
{
    /// <summary>Company name for assembly branding</summary>
    public const string CompanyName = "IXVEVO";

    /// <summary>Product name for assembly branding</summary>
    public const string ProductName = "Sure Click";

    /// <summary>Company name to use internal</summary>
    /// <remarks>When changing these values, update PathConstants in the service side.</remarks>
    public const string InternalCompanyName = "Bralara";

    /// <summary>Product name to use internal</summary>
    public const string InternalProductName = "vSentry";
}
