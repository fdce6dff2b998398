// Plain stand-in for the SolidWorks host: SolidWorks is not rebuilt here; the stand-in
// answers from a small JSON model file. Bodies, faces, loops, edges and surfaces, answered
// in the owning part's own coordinates (metres), as SolidWorks gives them.
namespace SolidWorks.Interop.sldworks;

public abstract class IBody2
{
    private readonly List<Face2> faces = new();

    private protected IBody2(BodySpec spec, IModelDoc2 document, Component2? component)
    {
        Name = spec.Name;
        Document = document;
        Component = component;
        foreach (var geometry in spec.BuildFaces())
        {
            faces.Add(new Face2((Body2)this, geometry, faces.Count));
        }
    }

    // The document whose selection list the body's entities join, and the component
    // that holds the body (null for a document's own bodies).
    internal IModelDoc2 Document { get; }
    internal Component2? Component { get; }
    internal IReadOnlyList<Face2> Faces => faces;

    public string Name { get; }

    public object? GetFirstFace() => faces.FirstOrDefault();

    public int GetFaceCount() => faces.Count;

    public object GetFaces() => faces.Cast<object>().ToArray();

    public object GetBodyBox() => faces.Select(face => face.Geometry.Box()).Aggregate(V3.Union);
}

public class Body2 : IBody2
{
    internal Body2(BodySpec spec, IModelDoc2 document, Component2? component)
        : base(spec, document, component)
    {
    }
}

public abstract class IEntity
{
    private protected IEntity(Body2 body)
    {
        Body = body;
    }

    internal Body2 Body { get; }

    public bool Select4(bool append, SelectData? data)
    {
        Body.Document.Selection.Select(this, Body.Component, append);
        return true;
    }

    public object? GetComponent() => Body.Component;
}

public abstract class Entity : IEntity
{
    private protected Entity(Body2 body)
        : base(body)
    {
    }
}

public abstract class IFace2 : Entity
{
    private readonly int index;
    private readonly List<Loop2> loops;

    private protected IFace2(Body2 body, FaceGeometry geometry, int index)
        : base(body)
    {
        Geometry = geometry;
        this.index = index;
        loops = geometry.Loops()
            .Select(curves => new Loop2(curves.Select(curve => new Edge(body, curve)).ToList()))
            .ToList();
    }

    internal FaceGeometry Geometry { get; }

    public object GetBox() => Geometry.Box();

    public double GetArea() => Geometry.Area();

    public object GetSurface() => Geometry.CreateSurface();

    public object GetTessellation(object? options) => Geometry.Tessellation();

    public object? GetNextFace() => index + 1 < Body.Faces.Count ? Body.Faces[index + 1] : null;

    public object GetLoops() => loops.Cast<object>().ToArray();

    public object GetClosestPointOn(double x, double y, double z) => Geometry.ClosestPoint([x, y, z]);

    // True when the face points against its surface's normal (a bore in a cylinder).
    public bool FaceInSurfaceSense() => Geometry.Reversed;
}

public class Face2 : IFace2
{
    internal Face2(Body2 body, FaceGeometry geometry, int index)
        : base(body, geometry, index)
    {
    }
}

public abstract class ILoop2
{
    private readonly List<Edge> edges;

    private protected ILoop2(List<Edge> edges)
    {
        this.edges = edges;
    }

    public object GetEdges() => edges.Cast<object>().ToArray();
}

public class Loop2 : ILoop2
{
    internal Loop2(List<Edge> edges)
        : base(edges)
    {
    }
}

public abstract class IEdge : Entity
{
    private readonly CurveGeometry curve;

    private protected IEdge(Body2 body, CurveGeometry curve)
        : base(body)
    {
        this.curve = curve;
    }

    public object GetCurveParams3() => new CurveParamData(curve.Start, curve.End);

    public object Evaluate2(double t, int derivatives) => curve.Evaluate(t, derivatives);
}

public class Edge : IEdge
{
    internal Edge(Body2 body, CurveGeometry curve)
        : base(body, curve)
    {
    }
}

public abstract class ICurveParamData
{
    private protected ICurveParamData(double uMin, double uMax)
    {
        UMinValue = uMin;
        UMaxValue = uMax;
    }

    public double UMinValue { get; }
    public double UMaxValue { get; }
}

public class CurveParamData : ICurveParamData
{
    internal CurveParamData(double uMin, double uMax)
        : base(uMin, uMax)
    {
    }
}

// PlaneParams {nx, ny, nz, px, py, pz}: normal and root point.
// CylinderParams {ox, oy, oz, ax, ay, az, radius}: a point on the axis, the axis and the radius.
public class Surface
{
    internal Surface(double[]? planeParams, double[]? cylinderParams)
    {
        PlaneParams = planeParams;
        CylinderParams = cylinderParams;
    }

    public double[]? PlaneParams { get; }
    public double[]? CylinderParams { get; }

    public bool IsPlane() => PlaneParams is not null;

    public bool IsCylinder() => CylinderParams is not null;
}
