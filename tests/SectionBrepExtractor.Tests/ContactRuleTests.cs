using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

// Planar and cylindrical contact verification, through the program's own enumeration of a stand-in assembly.
public class ContactRuleTests
{
    static List<AssemblyFaceContactEvidence> Contacts(params (string Name, object Body, double[] Offset)[] parts)
    {
        var folder = TestModels.NewFolder();
        foreach (var part in parts) TestModels.Write(folder, part.Name + ".SLDPRT", new { bodies = new[] { part.Body } });
        var path = TestModels.Write(folder, "pair.SLDASM", new { components = parts.Select(p => TestModels.Component(p.Name + "-1", p.Name + ".SLDPRT", p.Offset)).ToArray() });
        var sw = new SldWorks();
        int errors = 0, warnings = 0;
        var doc = sw.OpenDoc6(path, (int)swDocumentTypes_e.swDocASSEMBLY, 0, "", ref errors, ref warnings)!;
        var components = Program.EnumerateAssemblyComponents((AssemblyDoc)doc, doc, sw.GetMathUtility(), [], [], (_, _) => { });
        var frame = new AssemblyFrameEvidence { ShaftAxisMm = [1, 0, 0], VerticalAxisMm = [0, 1, 0] };
        return Program.ExtractAssemblyFaceContacts(components, frame, (_, _) => { });
    }

    [Fact]
    public void PlanarFacesInContactAreAcceptedAndFacesOverlappingOnlyInTheirExtensionAreNot()
    {
        var touching = Contacts(
            ("lower", TestModels.Box("lower", [0, -0.05, 0], [0.1, 0, 0.1]), [0, 0, 0]),
            ("upper", TestModels.Box("upper", [0, 0, 0], [0.1, 0.05, 0.1]), [0, 0, 0]));
        var contact = Assert.Single(touching, c => c.ContactKind == "planar_face_contact_candidate");
        Assert.True(contact.TrimmedPatchVerified);
        Assert.True(contact.NormalDot < -0.985);

        // A disc lying in the hole of a ring: coplanar, opposite, boxes overlapping, trimmed patches apart.
        var apart = Contacts(
            ("ring", TestModels.Tube("ring", [0, 0, 0], 0.03, 0.05, 0.02), [0, 0, 0]),
            ("pin", TestModels.Cylinder("pin", [-0.02, 0, 0], 0.02, 0.02), [0, 0, 0]));
        Assert.Empty(apart);
    }

    [Fact]
    public void CoaxialFitsAreAcceptedOnlyWhereTheTrimmedCylindersOverlapAlongTheAxis()
    {
        var fit = Contacts(
            ("shaft", TestModels.Cylinder("shaft", [0, 0, 0], 0.02, 0.2), [0, 0, 0]),
            ("bush", TestModels.Tube("bush", [0.05, 0, 0], 0.02, 0.03, 0.04), [0, 0, 0]));
        var contact = Assert.Single(fit, c => c.ContactKind == "cylindrical_coaxial_fit_candidate");
        Assert.Equal(40, contact.AxialOverlapMm, 1);

        var sideBySide = Contacts(
            ("shaft", TestModels.Cylinder("shaft", [0, 0, 0], 0.02, 0.05), [0, 0, 0]),
            ("bush", TestModels.Tube("bush", [0.06, 0, 0], 0.02, 0.03, 0.04), [0, 0, 0]));
        Assert.DoesNotContain(sideBySide, c => c.ContactKind == "cylindrical_coaxial_fit_candidate");

        var looseFit = Contacts(
            ("shaft", TestModels.Cylinder("shaft", [0, 0, 0], 0.02, 0.2), [0, 0, 0]),
            ("bush", TestModels.Tube("bush", [0.05, 0, 0], 0.021, 0.03, 0.04), [0, 0, 0]));
        Assert.Empty(looseFit);
    }
}
