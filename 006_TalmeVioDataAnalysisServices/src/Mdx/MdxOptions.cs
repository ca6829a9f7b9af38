/*
 * Flag set for MDX generation; values combine bitwise, and Default means none.
 */
using System;

namespace TalmeVio.Data.AnalysisServices.Mdx;

[Flags]
public enum MdxOptions
{
    Default = 0,
    NoDefaultMeasureInWhereClause = 1,
}
