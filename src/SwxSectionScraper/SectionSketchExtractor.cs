/*
 * Keeps cached Type objects for the SolidWorks model document, feature and sketch interop
 * interfaces.
 */
using System.Linq.Expressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwxSectionScraper;

internal static class SectionSketchExtractor
{
    private static readonly Type ModelDocType = typeof(ModelDoc2);
    private static readonly Type FeatureType = typeof(Feature);
    private static readonly Type SketchType = typeof(Sketch);
}
