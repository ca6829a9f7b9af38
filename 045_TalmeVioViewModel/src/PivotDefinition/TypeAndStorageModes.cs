/*
 * Lists three pivot definition modes, each pairing a source type with a storage mode.
 */
namespace TalmeVio.ViewModel.PivotDefinition
{
    public enum TypeAndStorageModes
    {
        PivotTableMolap,
        AnalysisServicesMolap,
        PivotTableRolap
    }
}
