/*
 * Syncs an observable list with a fresh snapshot. It removes items missing from the snapshot,
 * passes every snapshot item to AddOrUpdate, then raises one Reset. The snapshot is enumerated
 * twice, so it should be a materialized collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BellaLia
{
    public partial class DetailCollection<TT> : ObservableCollection<TT> where TT : IUpdateInPlace<TT>, INotifyPropertyChanged, IEqualityComparer<TT>, new()
    {
        public void UpdateAll(IEnumerable<TT> nextSet)
        {
            DropObsoleteItems(nextSet);
            foreach (TT next in nextSet)
            {
                AddOrUpdate(next);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        void DropObsoleteItems(IEnumerable<TT> nextSet)
        {
            // A throwaway new TT() serves only as the comparer, which is why TT needs a
            // parameterless constructor. For AppDetail, items match by AppId.
            TT comparer = new TT();
            // ToArray collects the items first, because removing while Except is still enumerating
            // this collection would fail.
            foreach (TT old in this.Except(nextSet, comparer).ToArray() )
            {
                Remove(old);
            }
        }
    }
}
