/*
 * Server kinds that the AnalysisServices code tells apart. The values have no explicit numbers, so
 * each takes its position from zero: AS2000 is 0 and AS2005 is 1. Inserting or reordering members
 * changes the number of every member that follows.
 */
namespace TalmeVio.Data.AnalysisServices
{

    public enum ServerTypes
    {
        AS2000,
        AS2005,
        AS2008,
        IcCube,
        Generic,
        SapHana,
        PowerOlap,
        Olation,
        PivotTable,
        QlikSense,
        AdaptivArtiQ,
        Jedox,
        ApplicationInsights,
        Essbase,
        SapBW,
        Mondrian,
        GoogleAnalytics,
        AS2008WithParameters,
        TM1,
        Ixnelia,
        AtScale,
        Lordanor,
        Dorrilia,
        Britevio,
        InterSystemsIris,
        KylinMondrian,
        Atoti,
        EssbaseRest
    }

}
