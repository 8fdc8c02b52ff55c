namespace BellaLia
{
    /// <summary>
    /// Matches decides identity; UpdateInPlaceWith copies values into an item that matched.
    /// </summary>
    public interface IUpdateInPlace<T>
    {
        bool Matches(T other);
        void UpdateBeforeAdding();
        void UpdateInPlaceWith(T other);
    }
}
