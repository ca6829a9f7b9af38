/*
 * Enums for autocomplete item kinds and member property sort orders; None, being zero, is the
 * default sort.
 */
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
    public enum AutoCompleteItemType
    {
        SetFunction,
        MemberFunction,
        CubeData,
        Parameter,
        KeyWord,
        SpecialWord
    }

    public enum MemberPropertySortType
    {
        None,
        CaptionAscending,
        CaptionDescending,
        LevelAscending,
        LevelDescending
    }
}
