namespace ValneMex
{
    /// <summary>
    /// State of administrator configuration.
    /// </summary>
    public enum UserTemplateState : int
    {
        /// <summary>
        /// BR access to the template DB is busy and we can't figure this out yet.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The template user has not been configured. There is probably not a new admin access configuration.
        /// </summary>
        NoTemplate = 1,

        /// <summary>
        /// There is a template loaded into the BR template database.
        /// </summary>
        UsableTemplate = 2
    }
}
