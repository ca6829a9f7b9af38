/*
 * View axes; Columns is 0 and Rows is 1 by position, while Slicer is -2 and Hidden is -3.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.Lordanor
{
    enum ViewAxis
    {
        Columns, Rows, Slicer = -2, Hidden = -3
    }
}
