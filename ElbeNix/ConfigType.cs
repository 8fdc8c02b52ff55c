/*
 * Defines a two-value configuration kind, where the default value zero is None.
 */
namespace ElbeNix
{
    public enum ConfigType
    {
        None,
        Remote
    }
}
