/*
 * Holds a list of ColumnAttr entries as one settable collection.
 */
using System.Collections.Generic;

namespace TalmeVio.Repository.Admin
{
    public class CoulmnsColl
    {
        public List<ColumnAttr> colAttr { get; set; }
    }
}
