/*
 * Checks that DetailCollection.UpdateAll merges a new batch into its current items. Items that
 * match by Id are kept and updated in place, new items are prepared and added, and items missing
 * from the batch are removed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BellaLia;
using Xunit;

namespace Tests
{
    public class BellaLiaTests
    {
        /// <summary>
        /// Row matches on Id alone for equality, hashing and Matches, so two Rows with different
        /// Values count as the same item.
        /// </summary>
        public class Row : INotifyPropertyChanged, IEqualityComparer<Row>, IUpdateInPlace<Row>
        {
            public long Id;
            public string Value;
            public bool Prepared;

            public event PropertyChangedEventHandler PropertyChanged;

            public bool Equals(Row x, Row y) => x.Matches(y);
            public int GetHashCode(Row obj) => obj.Id.GetHashCode();
            public bool Matches(Row other) => Id == other.Id;
            public void UpdateBeforeAdding() => Prepared = true;
            public void UpdateInPlaceWith(Row other) => Value = other.Value;
        }

        [Fact]
        public void UpdateAll_UpdatesKnownInPlace_AddsNew_DropsGone()
        {
            var rows = new DetailCollection<Row>();
            rows.UpdateAll(new[] { new Row { Id = 1, Value = "a" }, new Row { Id = 2, Value = "b" } });
            Row kept = rows.Single(r => r.Id == 1);
            Assert.True(kept.Prepared);
            // The flag is cleared here so the later asserts can show that UpdateBeforeAdding runs
            // only on added items, not on items updated in place.
            kept.Prepared = false;

            rows.UpdateAll(new[] { new Row { Id = 1, Value = "a2" }, new Row { Id = 3, Value = "c" } });

            Assert.Equal(new long[] { 1, 3 }, rows.Select(r => r.Id).OrderBy(id => id));
            // The same object stays in the collection, and the incoming Row 1 only passes on its
            // Value.
            Assert.Same(kept, rows.Single(r => r.Id == 1));
            Assert.Equal("a2", kept.Value);
            Assert.False(kept.Prepared);
            Assert.True(rows.Single(r => r.Id == 3).Prepared);
        }
    }
}
