// Plain stand-in for the SolidWorks host: SolidWorks is not rebuilt here; the stand-in
// answers from a small JSON model file. These are the constants the program names;
// their values are the stand-in's own.
namespace SolidWorks.Interop.swconst;

public enum swDocumentTypes_e
{
    swDocNONE,
    swDocPART,
    swDocASSEMBLY
}

public enum swOpenDocOptions_e
{
    swOpenDocOptions_Silent = 1,
    swOpenDocOptions_ReadOnly = 2
}

public enum swRebuildOnActivation_e
{
    swUserDecision
}

public enum swSaveAsVersion_e
{
    swSaveAsCurrentVersion
}

public enum swSaveAsOptions_e
{
    swSaveAsOptions_Silent = 1
}

public enum swStandardViews_e
{
    swFrontView = 1,
    swBackView,
    swLeftView,
    swRightView,
    swTopView,
    swBottomView,
    swIsometricView,
    swTrimetricView,
    swDimetricView
}

public enum swSelectType_e
{
    swSelNOTHING,
    swSelFACES,
    swSelCOMPONENTS
}

public enum swBodyType_e
{
    swSolidBody,
    swSheetBody,
    swAllBodies
}

public enum swComponentVisibilityState_e
{
    swComponentHidden,
    swComponentVisible
}

public enum swComponentSuppressionState_e
{
    swComponentSuppressed,
    swComponentFullyResolved
}

public enum swMateType_e
{
    swMateCOINCIDENT,
    swMateCONCENTRIC,
    swMatePERPENDICULAR,
    swMatePARALLEL,
    swMateTANGENT,
    swMateDISTANCE,
    swMateANGLE
}

public enum swMateAlign_e
{
    swMateAlignALIGNED,
    swMateAlignANTI_ALIGNED,
    swMateAlignCLOSEST
}
