/*
 * Pairs a category with an on/off flag. Both constructors leave the filter inactive, and only the
 * constructor sets Category.
 */
using System;

namespace NortaRio.Data
{
    public class Filter : BindableBase
    {
        public Catag Category { get; private set; }
        public Boolean IsActive { get; set; } = false;

        public Filter()
        {
        }

        public Filter(Catag category)
        {
            Category = category;
            IsActive = false;
        }
    }
}
