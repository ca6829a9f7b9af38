// Stand-in for GemBox.Presentation charts (namespace GemBox.Presentation.Charts): imported by the product; charts are
// held as GemBox.Presentation.ChartDrawing and not rendered.
namespace GemBox.Presentation.Charts { internal static class ChartsNamespace { } }
