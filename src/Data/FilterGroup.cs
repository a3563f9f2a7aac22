using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using UiViewModels;

namespace NortaRio.Data
{
    /// <summary>
    /// Holds a list of filters that belong to the same group
    /// and constitute the filtering for a type of information.
    /// </summary>
    public class FilterGroup : BindableBase
    {
        /// <summary>
        /// The ID of the group.
        /// </summary>
        public long Id { get; private set; }

        /// <summary>
        /// The name of the filter group.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// True when at least one filter in the group is active; an empty group gives false. The
        /// value is computed on each read.
        /// </summary>
        public bool HasActiveFilters
        {
            get
            {
                return Filters.Any(f => f.IsActive);
            }
        }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Filters is replaced only by a constructor, so bindings to this collection see item
        /// changes, not a new list.
        /// </summary>
        public ObservableCollection<Filter> Filters { get; private set; }

        /// <summary>
        /// Initializes the filter group to empty containers and default values.
        /// </summary>
        public FilterGroup()
        {
            Id = 0;
            Name = "";
            Filters = new ObservableCollection<Filter>();
        }

        /// <summary>
        /// Initializes a filter group with the specified ID and name but no data.
        /// </summary>
        /// <param name="id">ID for the filter group</param>
        /// <param name="name">Name fot the filter group</param>
        public FilterGroup(long id, string name)
        {
            Id = id;
            Name = name;
            Filters = new ObservableCollection<Filter>();
        }

        /// <summary>
        /// Initializes a filter while adding already instantiated filters.
        /// </summary>
        /// <param name="id">ID for the filter group</param>
        /// <param name="name">Name fot the filter group</param>
        /// <param name="filters">Filters belonging to the group</param>
        public FilterGroup(long id, string name, ObservableCollection<Filter> filters)
        {
            Id = id;
            Name = name;
            // The passed collection is stored as is, so later changes by the caller show up in
            // this group.
            Filters = filters;
        }
    }
}
