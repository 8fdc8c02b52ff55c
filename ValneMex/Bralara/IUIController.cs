namespace Bralara
{
    /// <summary>
    /// This interface declares a unified way of managing the state of the UI in tabs.
    /// At present, tabs should only be segmented along logical, not process, boundaries.
    /// </summary>
    public interface IUIController
    {
        /// <summary>
        /// Called after every event to save any changes to memory.
        /// </summary>
        /// <returns>Whether there have been any modifications since we last called Reset.</returns>
        bool HasChanged();

        /// <summary>
        /// Called when we're preparing to save to disk. 
        /// </summary>
        void Reset();

        /// <summary>
        /// Restores values saved by the underlying IConfiguration, whether we've saved explicitly or the
        /// calling application did so independently.
        /// </summary>
        void Refresh();
    }
}
