/*
 * Holds a cell's bit flags. GetCopy copies Flags onto an instance made by the virtual New, so a
 * subclass that overrides New gets its own type back.
 */
using System;

using TalmeVio.Collections;

namespace TalmeVio.Model
{
    public class CellInfo : ICopyClass<CellInfo>
    {
        [Flags]
        public enum InfoFlags
        {
            None = 0,
            IsWriteable = 1,
            IsHold = 2,
            HasPicklist = 4,
            /// <summary>
            /// All covers only the first three flags; Highlight and LevelResolutions are not part
            /// of it.
            /// </summary>
            All = IsWriteable | IsHold | HasPicklist, 
            Highlight = 8,
            LevelResolutions = 16
        }


        public InfoFlags Flags { get; set; }

        protected virtual CellInfo New()
        {
            return new CellInfo();
        }
        
        public virtual CellInfo GetCopy()
        {
            CellInfo  result = New();
            result.Flags = Flags;
            return result;
        }

    }
}
