/*
 * Describes one sort choice: a key, a display label, an ordered list of SortDescription entries
 * and an optional IComparer, for code that applies the sort to use.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
namespace NortaRio
{
    /// <summary>
    /// Custom SortOption class.
    /// </summary>
    public class SortOption<T>
    {
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Returns the live backing list, not a copy, so changes made through this property change
        /// the option itself.
        /// </summary>
        public List<SortDescription> SortDescriptions => _sortDescriptions;

        /// <summary>
        /// An optional comparer kept alongside the descriptions. This class only stores it and
        /// never calls it.
        /// </summary>
        public IComparer CustomSort { get; set; }

        private List<SortDescription> _sortDescriptions = new List<SortDescription>();

        public SortOption() { }

        public SortOption(string label)
        {
            this.Label = label;
        }

        public SortOption(string key, string label)
        {
            Key = key;
            this.Label = label;
        }

        /// <summary>
        /// Descriptions are kept in the order added, so the first one added is the primary sort key
        /// and later ones break ties.
        /// </summary>
        public void addDescription(SortDescription sortDesc)
        {
            _sortDescriptions.Add(sortDesc);
        }

        // short-cut method for a common use-case: only need to specify property name and sortdirection
        public void addSimplePropertyDescription(string propertyName, ListSortDirection direction = ListSortDirection.Ascending)
        {
            _sortDescriptions.Add(new SortDescription(propertyName, direction));
        }
    }
}
