/*
 * Flag set of query languages, with combined masks that group them.
 */
using System;

namespace TalmeVio.Data.Access
{

    [Flags]
    public enum QueryTypes
    {
        None = 0,
        Mdx = 0b001,
        Dax = 0b010,
        Sql = 0b100,

        Multidimensional = 1,
        /// <summary>
        /// Equals 6, so it includes both Dax and Sql; Multidimensional equals Mdx, and Any equals
        /// 7.
        /// </summary>
        Relational = 2 | 4,
        Any = 1 | 2 | 4,
        Collection = 0b1000,
        CustomInstruction = 0b10000

    }
}
