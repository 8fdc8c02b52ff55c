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
            foreach (TT v2 in nextSet)
            {
                AddOrUpdate(v2);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        void DropObsoleteItems(IEnumerable<TT> nextSet)
        {
            TT search = new TT();
            foreach (TT old in this.Except(nextSet, search).ToArray() )
            {
                Remove(old);
            }
        }
    }
}
