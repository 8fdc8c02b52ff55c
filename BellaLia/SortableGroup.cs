/*
 * Keeps several list controls sorted by the same column and direction. The constructor applies the
 * initial sort straight away, and the header click handler changes the column or direction and
 * re-sorts every view.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BellaLia
{
    public class SortableGroup
    {
        private string mLastSortBy;
        private ListSortDirection mLastDirection;
        private IEnumerable<ItemsControl> mViews;

        public SortableGroup(string sortBy, ListSortDirection direction,
            IEnumerable<ItemsControl> views)
        {
            mLastSortBy = sortBy;
            mLastDirection = direction;
            mViews = views;
            Sort();
        }

        /// <summary>
        /// Clicking the current column flips ascending to descending and back, and clicking any
        /// other column starts ascending. For example, with Name ascending, a click on Name gives
        /// descending, another click gives ascending, and a click on VmId gives ascending. Padding
        /// headers are ignored.
        /// </summary>
        public void SortOnColumnClicked(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader columnHeader = sender as GridViewColumnHeader;
            if (columnHeader == null || columnHeader.Role == GridViewColumnHeaderRole.Padding)
                return;
            // The header's Tag must hold a property name of the rows, as ColumnDesc supplies.
            string sortBy = columnHeader.Tag.ToString();
            ListSortDirection direction =
                (mLastSortBy != sortBy || mLastDirection == ListSortDirection.Descending)
                    ? ListSortDirection.Ascending : ListSortDirection.Descending;
            mLastSortBy = sortBy;
            mLastDirection = direction;
            Sort();
        }

        /// <summary>
        /// Each control's default view is cleared and given one sort description, so only a single
        /// sort key is ever active.
        /// </summary>
        void Sort()
        {
            foreach (ItemsControl ic in mViews)
            {
                System.ComponentModel.ICollectionView dataView =
                    CollectionViewSource.GetDefaultView(ic.ItemsSource);

                dataView.SortDescriptions.Clear();
                dataView.SortDescriptions.Add(new SortDescription(mLastSortBy, mLastDirection));
                dataView.Refresh();
            }
        }
    }
}
