namespace BellaLia
{
    public partial class DetailCollection<TT>
    {
        /// <summary>
        /// A match is updated in place, so bindings to the existing item keep the same object.
        /// </summary>
        void AddOrUpdate(TT next)
        {
            foreach (TT item in this)
            {
                if (item.Matches(next))
                {
                    item.UpdateInPlaceWith(next);
                    return;
                }
            }
            next.UpdateBeforeAdding();
            Add(next);
        }
    }
}
