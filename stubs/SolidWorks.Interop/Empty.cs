namespace SolidWorks.Interop.sldworks {
public class IComponent2 {} public class Component2 : IComponent2 {}
public class IModelDoc2 {} public class ModelDoc2 : IModelDoc2 {} public class IAssemblyDoc : ModelDoc2 {} public class AssemblyDoc : IAssemblyDoc {} public class PartDoc : ModelDoc2 {}
public class IEntity {} public class Entity : IEntity {} public class IFace2 : Entity {} public class Face2 : IFace2 {}
public class IEdge : Entity {} public class Edge : IEdge {} public class ILoop2 {} public class Loop2 : ILoop2 {}
public class IBody2 {} public class Body2 : IBody2 {} public class Feature {} public class SldWorks {} public class SelectionMgr {}
public class ModelView {} public class ModelViewManager {} public class MathTransform {} public class Datum {} public class Surface {}
public class RefPlane {} public class Frame {} public class Sketch {} public class IModelDocExtension {} public class ICurveParamData {}
public class MathUtility {}
}
namespace SolidWorks.Interop.swconst {
public enum swStandardViews_e { swFrontView=1, swBackView, swLeftView, swRightView, swTopView, swBottomView, swIsometricView, swTrimetricView, swDimetricView } public enum swComponentVisibilityState_e { swComponentHidden, swComponentVisible } public enum swSaveAsVersion_e { swSaveAsCurrentVersion } public enum swSaveAsOptions_e { swSaveAsOptions_Silent=1 }
public enum swSelectType_e { swSelNOTHING, swSelFACES, swSelCOMPONENTS } public enum swBodyType_e { swSolidBody, swSheetBody } public enum swRebuildOnActivation_e { swUserDecision } public enum swOpenDocOptions_e { swOpenDocOptions_Silent=1, swOpenDocOptions_ReadOnly=2 } public enum swDocumentTypes_e { swDocNONE, swDocPART, swDocASSEMBLY }
public enum swMateType_e {} public enum swMateAlign_e {} public enum swComponentSuppressionState_e { swComponentSuppressed, swComponentFullyResolved }
}
