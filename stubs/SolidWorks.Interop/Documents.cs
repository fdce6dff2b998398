// Plain stand-in for the SolidWorks host: SolidWorks is not rebuilt here; the stand-in
// answers from a small JSON model file. Documents, components and the feature tree.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks;

/// <summary>
/// Builds an in-memory document from a loaded model file. The constructor makes a feature tree of
/// three reference planes, one BaseBody feature per body, then the sketches, and puts all
/// dimensions on the first sketch. The assembly subclass also loads each component's file, adds a
/// Reference feature per component, and adds a Mates group holding the mates as sub-features. View
/// calls only record state, and saving only writes a placeholder picture.
/// </summary>
public abstract class IModelDoc2
{
    private const int SaveError = 1;

    private readonly string pathName;
    private readonly List<Body2> bodies;
    private readonly List<Feature> features = new();
    private int lastFeatureId;

    private protected IModelDoc2(string pathName, ModelFile model)
    {
        this.pathName = pathName;
        Selection = new SelectionMgr();
        Extension = new ModelDocExtension(this);
        IActiveView = new ModelView();
        ModelViewManager = new ModelViewManager();
        bodies = model.Bodies!.Select(spec => new Body2(spec, this, null)).ToList();

        foreach (var plane in new[] { "Front Plane", "Top Plane", "Right Plane" })
        {
            AddFeature(plane, "RefPlane", new RefPlane());
        }

        foreach (var body in bodies)
        {
            AddFeature(body.Name, "BaseBody", null);
        }

        for (var i = 1; i <= model.Sketches; i++)
        {
            var sketch = AddFeature("Sketch" + i, "ProfileFeature", new Sketch());
            if (i == 1)
            {
                sketch.Dimensions.AddRange(Enumerable.Range(0, model.Dimensions).Select(_ => new DisplayDimension()));
            }
        }
    }

    internal SelectionMgr Selection { get; }

    // Warnings met while opening (a component file that could not be read).
    internal int OpenWarnings { get; private protected set; }

    public object SelectionManager => Selection;

    public ModelDocExtension Extension { get; }

    public ModelViewManager ModelViewManager { get; }

    public ModelView IActiveView { get; }

    public object ActiveView => IActiveView;

    public string GetPathName() => pathName;

    public string GetTitle() => Path.GetFileName(pathName);

    public object? FirstFeature() => features.FirstOrDefault();

    public bool ClearSelection2(bool all)
    {
        Selection.Clear();
        return true;
    }

    public bool GraphicsRedraw2() => true;

    /// <summary>
    /// WindowRedraw does nothing in this stub, unlike SolidWorks, which redraws the document
    /// window.
    /// </summary>
    public void WindowRedraw()
    {
    }

    public void ShowNamedView2(string viewName, int viewId)
    {
        IActiveView.NamedView = viewName;
        IActiveView.NamedViewId = viewId;
    }

    public void ViewZoomtofit2()
    {
        IActiveView.Zoom = "fit";
    }

    // Saving as a picture writes a blank placeholder picture; the model itself is read-only.
    public bool SaveAs4(string name, int version, int options, ref int errors, ref int warnings)
    {
        warnings = 0;
        errors = PlaceholderImage.TryWrite(name) ? 0 : SaveError;
        return errors == 0;
    }

    // The document's own bodies, or null when it has none of the asked type.
    private protected object? OwnBodies(int bodyType) =>
        IsSolidBodyType(bodyType) && bodies.Count > 0 ? bodies.Cast<object>().ToArray() : null;

    // Every body of a model file is solid: asking for solid or all bodies finds them.
    internal static bool IsSolidBodyType(int bodyType) =>
        bodyType is (int)swBodyType_e.swSolidBody or (int)swBodyType_e.swAllBodies;

    // The faces a ray can meet, with the offset that moves them into document coordinates.
    internal virtual IEnumerable<(Face2 Face, double[] Offset)> ShownFaces() =>
        bodies.SelectMany(body => body.Faces).Select(face => (face, new double[3]));

    // Adds a top-level feature, or a sub-feature of group.
    private protected Feature AddFeature(string name, string typeName, object? specific, Feature? group = null)
    {
        var siblings = group?.SubFeatures ?? features;
        var feature = new Feature(name, typeName, ++lastFeatureId, specific, siblings, isSubFeature: group is not null);
        siblings.Add(feature);
        return feature;
    }
}

public abstract class ModelDoc2 : IModelDoc2
{
    private protected ModelDoc2(string pathName, ModelFile model)
        : base(pathName, model)
    {
    }
}

public class PartDoc : ModelDoc2
{
    internal PartDoc(string pathName, ModelFile model)
        : base(pathName, model)
    {
    }

    /// <summary>
    /// visibleOnly is ignored in this stub, so hidden bodies come back too, unlike SolidWorks,
    /// which leaves them out when it is true.
    /// </summary>
    public object? GetBodies2(int bodyType, bool visibleOnly) => OwnBodies(bodyType);
}

public abstract class IAssemblyDoc : ModelDoc2
{
    private readonly List<Component2> components = new();

    private protected IAssemblyDoc(string pathName, ModelFile model)
        : base(pathName, model)
    {
        var folder = Path.GetDirectoryName(pathName) ?? "";
        foreach (var spec in model.Components!)
        {
            var filePath = Path.GetFullPath(Path.Combine(folder, spec.File));
            ModelFile? part = null;
            try
            {
                part = ModelFile.Load(filePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                OpenWarnings = 1;
            }

            var component = new Component2((AssemblyDoc)this, spec, filePath, part);
            components.Add(component);
            AddFeature(spec.Name, "Reference", component);
        }

        var mateGroup = AddFeature("Mates", "MateGroup", null);
        foreach (var spec in model.Mates!)
        {
            var mate = new Mate2(
                ParseEnum<swMateType_e>("swMate", spec.Type, null),
                ParseEnum<swMateAlign_e>("swMateAlign", spec.Alignment, swMateAlign_e.swMateAlignCLOSEST),
                new[] { spec.A, spec.B }.Select(name => new MateEntity2(FindComponent(name))).ToList());
            var typeName = "Mate" + char.ToUpperInvariant(spec.Type[0]) + spec.Type[1..].ToLowerInvariant();
            AddFeature(spec.Name, typeName, mate, mateGroup);
        }
    }

    // All components, suppressed and hidden ones included; every component here is top level.
    public object GetComponents(bool topLevelOnly) => components.Cast<object>().ToArray();

    public object? GetBodies2(int bodyType, bool visibleOnly) => OwnBodies(bodyType);

    internal override IEnumerable<(Face2 Face, double[] Offset)> ShownFaces() =>
        base.ShownFaces().Concat(components
            .Where(component => !component.IsSuppressed() && component.Visible != (int)swComponentVisibilityState_e.swComponentHidden)
            .SelectMany(component => component.Bodies.SelectMany(body => body.Faces).Select(face => (face, component.Offset))));

    private Component2? FindComponent(string name) =>
        components.FirstOrDefault(component => component.Name2.Equals(name, StringComparison.OrdinalIgnoreCase));

    // "concentric" -> swMateCONCENTRIC; an empty value takes the fallback, an unknown one is an error.
    private static T ParseEnum<T>(string prefix, string value, T? fallback)
        where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value) && fallback.HasValue)
        {
            return fallback.Value;
        }

        return Enum.TryParse<T>(prefix + value, ignoreCase: true, out var parsed)
            ? parsed
            : throw new InvalidDataException($"Unknown {typeof(T).Name} value `{value}`.");
    }
}

public class AssemblyDoc : IAssemblyDoc
{
    internal AssemblyDoc(string pathName, ModelFile model)
        : base(pathName, model)
    {
    }
}

public abstract class IComponent2
{
    private readonly AssemblyDoc assembly;
    private readonly string pathName;
    private bool suppressed;

    private protected IComponent2(AssemblyDoc assembly, ComponentSpec spec, string pathName, ModelFile? part)
    {
        this.assembly = assembly;
        this.pathName = pathName;
        Name2 = spec.Name;
        Offset = spec.Offset is { Length: 3 } offset ? offset : new double[3];
        suppressed = spec.Suppressed;
        Visible = (int)(spec.Hidden ? swComponentVisibilityState_e.swComponentHidden : swComponentVisibilityState_e.swComponentVisible);
        Bodies = (part?.Bodies ?? new List<BodySpec>()).Select(body => new Body2(body, assembly, (Component2)this)).ToList();
    }

    // The component is placed by a pure translation (metres, assembly coordinates).
    internal double[] Offset { get; }
    internal List<Body2> Bodies { get; }

    public string Name2 { get; }

    public int Visible { get; set; }

    /// <summary>
    /// The rotation part is always the identity and the scale 1 in this stub, unlike SolidWorks,
    /// whose component transform also carries the component's rotation.
    /// </summary>
    public MathTransform Transform2 => new([1, 0, 0, 0, 1, 0, 0, 0, 1, Offset[0], Offset[1], Offset[2], 1, 0, 0, 0]);

    public string GetPathName() => pathName;

    public bool IsSuppressed() => suppressed;

    // Returns 0 when the state was applied, 1 for a state the stand-in does not know.
    public int SetSuppression2(int state)
    {
        if (!Enum.IsDefined((swComponentSuppressionState_e)state))
        {
            return 1;
        }

        suppressed = state == (int)swComponentSuppressionState_e.swComponentSuppressed;
        return 0;
    }

    public object? GetBodies3(int bodyType, out object? bodyInfo)
    {
        // bodyInfo is always null in this stub, unlike SolidWorks, which fills it with an array of
        // body-type values matching the returned bodies.
        bodyInfo = null;
        if (suppressed || !IModelDoc2.IsSolidBodyType(bodyType) || Bodies.Count == 0)
        {
            return null;
        }

        return Bodies.Cast<object>().ToArray();
    }

    // The union of the bodies' boxes moved into assembly coordinates; null without bodies.
    public object? GetBox(bool includeRefGeometry, bool includeSketches)
    {
        // includeRefGeometry and includeSketches are ignored in this stub, unlike SolidWorks,
        // which widens the box with reference geometry and sketches when they are true.
        if (suppressed || Bodies.Count == 0)
        {
            return null;
        }

        return V3.Translate(Bodies.Select(body => (double[])body.GetBodyBox()).Aggregate(V3.Union), Offset);
    }

    public bool Select4(bool append, SelectData? data, bool showPopup)
    {
        assembly.Selection.Select(this, (Component2)this, append);
        return true;
    }
}

public class Component2 : IComponent2
{
    internal Component2(AssemblyDoc assembly, ComponentSpec spec, string pathName, ModelFile? part)
        : base(assembly, spec, pathName, part)
    {
    }
}

// A node of the feature tree: top-level features are chained by GetNextFeature, the
// sub-features of a group (the mates under the mate group) by GetNextSubFeature.
public class Feature
{
    private readonly string typeName;
    private readonly int id;
    private readonly object? specific;
    private readonly List<Feature> siblings;
    private readonly bool isSubFeature;

    internal Feature(string name, string typeName, int id, object? specific, List<Feature> siblings, bool isSubFeature)
    {
        Name = name;
        this.typeName = typeName;
        this.id = id;
        this.specific = specific;
        this.siblings = siblings;
        this.isSubFeature = isSubFeature;
    }

    internal List<Feature> SubFeatures { get; } = new();
    internal List<DisplayDimension> Dimensions { get; } = new();

    public string Name { get; }

    public string GetTypeName2() => typeName;

    public int GetID() => id;

    public object? GetSpecificFeature2() => specific;

    public object? GetNextFeature() => isSubFeature ? null : Next(siblings, this);

    public object? GetFirstSubFeature() => SubFeatures.FirstOrDefault();

    public object? GetNextSubFeature() => isSubFeature ? Next(siblings, this) : null;

    public object? GetFirstDisplayDimension() => Dimensions.FirstOrDefault();

    public object? GetNextDisplayDimension(object previous) => Next(Dimensions, previous as DisplayDimension);

    private static T? Next<T>(List<T> items, T? item)
        where T : class
    {
        var index = item is null ? -1 : items.IndexOf(item);
        return index >= 0 && index + 1 < items.Count ? items[index + 1] : null;
    }
}

public class Mate2
{
    private readonly List<MateEntity2> entities;

    internal Mate2(swMateType_e type, swMateAlign_e alignment, List<MateEntity2> entities)
    {
        Type = (int)type;
        Alignment = (int)alignment;
        this.entities = entities;
    }

    public int Type { get; }

    public int Alignment { get; }

    public int GetMateEntityCount() => entities.Count;

    public MateEntity2? MateEntity(int index) => index >= 0 && index < entities.Count ? entities[index] : null;
}

public class MateEntity2
{
    internal MateEntity2(Component2? referenceComponent)
    {
        ReferenceComponent = referenceComponent;
    }

    public Component2? ReferenceComponent { get; }
}

// What GetSpecificFeature2 gives for a reference plane and a sketch; the program only
// checks for them by type.
public class RefPlane
{
    internal RefPlane()
    {
    }
}

public class Sketch
{
    internal Sketch()
    {
    }
}

public class DisplayDimension
{
    internal DisplayDimension()
    {
    }
}

// Named by the program (a using alias) and never made.
public class Datum
{
    private Datum()
    {
    }
}
