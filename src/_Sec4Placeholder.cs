internal class AssemblyComponentSummary {} internal record FaceTriangleMm(double[] A, double[] B, double[] C); internal record FaceTessellation(List<double[]> SamplePointsMm, List<FaceTriangleMm> TrianglesMm);
internal record IndexedFace(int FaceIndex, SolidWorks.Interop.sldworks.Face2 Face, SolidWorks.Interop.sldworks.Component2? OwnerComponent);
internal record AngularInterval(double MinRadians, double MaxRadians); internal record CylindricalBoundarySegment(double ThetaStartRadians, double ThetaEndRadians, double AxialStartMm, double AxialEndMm);
internal class TrimmedPatchVerification {} internal class MechanicalFeature {} internal class ComponentEvidencePackage {} internal class Canonical2DRelation {} internal class Canonical2DSource {}
internal class Canonical2DSketchSource {} internal class SketchPath {} internal class SketchRelation {} internal class SemanticFusionContract {} internal class RetrievalViewSpec {} internal class ExtractionStageLog {}
internal class PhysicalInterfaceGroup {} internal class AxisMemberEvidence {} internal class SurfaceBodyEvidence {} internal class FaceGroupEvidence {} internal class EdgeEvidence {}
internal static class BoundaryProbeAttemptLog {} internal static class CachedSectionEvidence {} internal static class Vec {}
namespace SwxSectionScraper { internal class InteropSketchChain {} }
