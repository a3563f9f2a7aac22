/*
 * Category or tag node with id, parent id and parent reference; its text form is just Name.
 */
using System;

namespace NortaRio.Data
{
    public class Catag
    {
        public Int64 Id { get; set; }
        public Int64 ParentId { get; set; }
        public String Name { get; set; }
        public Catag Parent { get; set; }
        public override String ToString()
        {
            return Name;
        }

        public Catag()
        {
        }
    }
}
