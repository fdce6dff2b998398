// Plain stand-in for the SolidWorks host: SolidWorks is not rebuilt here; the stand-in
// answers from a small JSON model file. This file reads that model file and turns its
// bodies into face geometry (all lengths in metres, in the part's own coordinates).
using System.Text.Json;

namespace SolidWorks.Interop.sldworks;

// A part:      {"bodies":[...], "sketches":N, "dimensions":N}
// An assembly: {"components":[...], "mates":[...], "bodies":[...], "sketches":N}
internal sealed class ModelFile
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public List<BodySpec>? Bodies { get; set; }
    public int Sketches { get; set; }
    public int Dimensions { get; set; }
    public List<ComponentSpec>? Components { get; set; }
    public List<MateSpec>? Mates { get; set; }

    // Throws IOException, JsonException or InvalidDataException when the file cannot be used.
    internal static ModelFile Load(string path)
    {
        var model = JsonSerializer.Deserialize<ModelFile>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("The model file is empty: " + path);
        model.Bodies ??= new List<BodySpec>();
        model.Components ??= new List<ComponentSpec>();
        model.Mates ??= new List<MateSpec>();
        foreach (var body in model.Bodies)
        {
            body.Check();
        }

        return model;
    }
}

// {"name", "kind":"box", "min", "max"}, {"name", "kind":"cylinder", "origin", "axis", "radius", "length"}
// or {"name", "kind":"tube", "origin", "axis", "inner", "outer", "length"}.
internal sealed class BodySpec
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public double[]? Min { get; set; }
    public double[]? Max { get; set; }
    public double[]? Origin { get; set; }
    public double[]? Axis { get; set; }
    public double Radius { get; set; }
    public double Inner { get; set; }
    public double Outer { get; set; }
    public double Length { get; set; }

    internal void Check()
    {
        var ok = Kind.ToLowerInvariant() switch
        {
            "box" => Min is { Length: 3 } && Max is { Length: 3 } && Min[0] < Max[0] && Min[1] < Max[1] && Min[2] < Max[2],
            "cylinder" => IsAxis() && Radius > 0 && Length > 0,
            "tube" => IsAxis() && Inner > 0 && Outer > Inner && Length > 0,
            _ => false
        };
        if (!ok)
        {
            throw new InvalidDataException($"Body `{Name}` of kind `{Kind}` is not a valid box, cylinder or tube.");
        }
    }

    private bool IsAxis() => Origin is { Length: 3 } && Axis is { Length: 3 } && V3.Norm(Axis) > 1e-12;

    // Faces in SolidWorks order for the kind: a box -X +X -Y +Y -Z +Z; a cylinder its side
    // and the start and end discs; a tube its outer and inner sides and the two end rings.
    internal List<FaceGeometry> BuildFaces()
    {
        if (Kind.Equals("box", StringComparison.OrdinalIgnoreCase))
        {
            var min = Min!;
            var max = Max!;
            var dx = new[] { max[0] - min[0], 0, 0 };
            var dy = new[] { 0, max[1] - min[1], 0 };
            var dz = new[] { 0, 0, max[2] - min[2] };
            return
            [
                new RectangleFace(min, dz, dy),
                new RectangleFace(new[] { max[0], min[1], min[2] }, dy, dz),
                new RectangleFace(min, dx, dz),
                new RectangleFace(new[] { min[0], max[1], min[2] }, dz, dx),
                new RectangleFace(min, dy, dx),
                new RectangleFace(new[] { min[0], min[1], max[2] }, dx, dy)
            ];
        }

        var axis = V3.Unit(Axis!);
        var start = Origin!;
        var end = V3.Add(start, V3.Mul(axis, Length));
        var back = V3.Mul(axis, -1);
        if (Kind.Equals("cylinder", StringComparison.OrdinalIgnoreCase))
        {
            return
            [
                new CylinderFace(start, axis, Radius, Length, inward: false),
                new AnnulusFace(start, back, 0, Radius),
                new AnnulusFace(end, axis, 0, Radius)
            ];
        }

        return
        [
            new CylinderFace(start, axis, Outer, Length, inward: false),
            new CylinderFace(start, axis, Inner, Length, inward: true),
            new AnnulusFace(start, back, Inner, Outer),
            new AnnulusFace(end, axis, Inner, Outer)
        ];
    }
}

// {"name":"shaft-1", "file":"shaft.SLDPRT", "offset":[x,y,z], "suppressed":false, "hidden":false}
internal sealed class ComponentSpec
{
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public double[]? Offset { get; set; }
    public bool Suppressed { get; set; }
    public bool Hidden { get; set; }
}

// {"name", "type":"concentric", "alignment":"aligned", "a":"shaft-1", "b":"bearing-1"}
internal sealed class MateSpec
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Alignment { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
}

// A trimmed face: its box, area, surface, tessellation, boundary loops and closest point.
internal abstract class FaceGeometry
{
    // Tessellation density: segments around a circle, cells along a straight side.
    protected const int Segments = 32;
    protected const int Cells = 8;

    internal abstract double[] Box();
    internal abstract double Area();
    internal abstract Surface CreateSurface();
    internal abstract bool Reversed { get; }
    internal abstract double[] Tessellation();
    internal abstract List<List<CurveGeometry>> Loops();
    internal abstract double[] ClosestPoint(double[] point);
}

// A planar rectangle: corner + s * side1 + t * side2 for s, t in [0, 1]; normal side1 x side2.
internal sealed class RectangleFace(double[] corner, double[] side1, double[] side2) : FaceGeometry
{
    private double[] Corner(int i, int j) => V3.Add(corner, V3.Add(V3.Mul(side1, i / (double)Cells), V3.Mul(side2, j / (double)Cells)));

    internal override double[] Box() => V3.BoxOf([corner, V3.Add(corner, side1), V3.Add(corner, side2), V3.Add(V3.Add(corner, side1), side2)]);

    internal override double Area() => V3.Norm(V3.Cross(side1, side2));

    internal override Surface CreateSurface()
    {
        var normal = V3.Unit(V3.Cross(side1, side2));
        var root = V3.Add(corner, V3.Mul(V3.Add(side1, side2), 0.5));
        return new Surface([.. normal, .. root], null);
    }

    internal override bool Reversed => false;

    internal override double[] Tessellation()
    {
        var triangles = new List<double>();
        for (var i = 0; i < Cells; i++)
        {
            for (var j = 0; j < Cells; j++)
            {
                V3.AddTriangle(triangles, Corner(i, j), Corner(i + 1, j), Corner(i + 1, j + 1));
                V3.AddTriangle(triangles, Corner(i, j), Corner(i + 1, j + 1), Corner(i, j + 1));
            }
        }

        return triangles.ToArray();
    }

    internal override List<List<CurveGeometry>> Loops()
    {
        var p0 = corner;
        var p1 = V3.Add(corner, side1);
        var p2 = V3.Add(p1, side2);
        var p3 = V3.Add(corner, side2);
        return [[new LineCurve(p0, p1), new LineCurve(p1, p2), new LineCurve(p2, p3), new LineCurve(p3, p0)]];
    }

    internal override double[] ClosestPoint(double[] point)
    {
        var d = V3.Sub(point, corner);
        var s = Math.Clamp(V3.Dot(d, side1) / V3.Dot(side1, side1), 0, 1);
        var t = Math.Clamp(V3.Dot(d, side2) / V3.Dot(side2, side2), 0, 1);
        return V3.Add(corner, V3.Add(V3.Mul(side1, s), V3.Mul(side2, t)));
    }
}

// A planar disc (inner = 0) or ring around centre, facing normal.
internal sealed class AnnulusFace(double[] center, double[] normal, double inner, double outer) : FaceGeometry
{
    private readonly (double[] U, double[] V) basis = V3.Basis(normal);

    private double[] At(double radius, int segment)
    {
        var angle = 2 * Math.PI * segment / Segments;
        return V3.Add(center, V3.Add(V3.Mul(basis.U, radius * Math.Cos(angle)), V3.Mul(basis.V, radius * Math.Sin(angle))));
    }

    internal override double[] Box() => V3.CircleBox(center, normal, outer);

    internal override double Area() => Math.PI * (outer * outer - inner * inner);

    internal override Surface CreateSurface() => new([.. normal, .. center], null);

    internal override bool Reversed => false;

    internal override double[] Tessellation()
    {
        var triangles = new List<double>();
        for (var i = 0; i < Segments; i++)
        {
            if (inner <= 0)
            {
                V3.AddTriangle(triangles, center, At(outer, i), At(outer, i + 1));
                continue;
            }

            V3.AddTriangle(triangles, At(inner, i), At(outer, i), At(outer, i + 1));
            V3.AddTriangle(triangles, At(inner, i), At(outer, i + 1), At(inner, i + 1));
        }

        return triangles.ToArray();
    }

    internal override List<List<CurveGeometry>> Loops()
    {
        var loops = new List<List<CurveGeometry>> { new() { new CircleCurve(center, normal, outer) } };
        if (inner > 0)
        {
            loops.Add([new CircleCurve(center, normal, inner)]);
        }

        return loops;
    }

    internal override double[] ClosestPoint(double[] point)
    {
        var d = V3.Sub(point, center);
        var radial = V3.Sub(d, V3.Mul(normal, V3.Dot(d, normal)));
        var length = V3.Norm(radial);
        var direction = length > 1e-12 ? V3.Mul(radial, 1 / length) : basis.U;
        return V3.Add(center, V3.Mul(direction, Math.Clamp(length, inner, outer)));
    }
}

// A cylindrical side of radius from origin along the unit axis for length; inward for a bore
// (the face then points at the axis while the cylinder surface points away from it).
internal sealed class CylinderFace(double[] origin, double[] axis, double radius, double length, bool inward) : FaceGeometry
{
    private readonly (double[] U, double[] V) basis = V3.Basis(axis);

    private double[] At(int segment, int cell)
    {
        var angle = 2 * Math.PI * segment / Segments;
        var along = V3.Add(origin, V3.Mul(axis, length * cell / Cells));
        return V3.Add(along, V3.Add(V3.Mul(basis.U, radius * Math.Cos(angle)), V3.Mul(basis.V, radius * Math.Sin(angle))));
    }

    private double[] End => V3.Add(origin, V3.Mul(axis, length));

    internal override double[] Box() => V3.Union(V3.CircleBox(origin, axis, radius), V3.CircleBox(End, axis, radius));

    internal override double Area() => 2 * Math.PI * radius * length;

    internal override Surface CreateSurface() => new(null, [.. origin, .. axis, radius]);

    internal override bool Reversed => inward;

    internal override double[] Tessellation()
    {
        var triangles = new List<double>();
        for (var i = 0; i < Segments; i++)
        {
            for (var j = 0; j < Cells; j++)
            {
                if (inward)
                {
                    V3.AddTriangle(triangles, At(i, j), At(i + 1, j + 1), At(i + 1, j));
                    V3.AddTriangle(triangles, At(i, j), At(i, j + 1), At(i + 1, j + 1));
                }
                else
                {
                    V3.AddTriangle(triangles, At(i, j), At(i + 1, j), At(i + 1, j + 1));
                    V3.AddTriangle(triangles, At(i, j), At(i + 1, j + 1), At(i, j + 1));
                }
            }
        }

        return triangles.ToArray();
    }

    internal override List<List<CurveGeometry>> Loops() =>
        [[new CircleCurve(origin, axis, radius)], [new CircleCurve(End, axis, radius)]];

    internal override double[] ClosestPoint(double[] point)
    {
        var d = V3.Sub(point, origin);
        var along = V3.Dot(d, axis);
        var radial = V3.Sub(d, V3.Mul(axis, along));
        var distance = V3.Norm(radial);
        var direction = distance > 1e-12 ? V3.Mul(radial, 1 / distance) : basis.U;
        return V3.Add(V3.Add(origin, V3.Mul(axis, Math.Clamp(along, 0, length))), V3.Mul(direction, radius));
    }
}

// An edge curve over the parameter range [Start, End].
internal abstract class CurveGeometry
{
    internal abstract double Start { get; }
    internal abstract double End { get; }

    // The point at t followed by the first `derivatives` derivatives.
    internal abstract double[] Evaluate(double t, int derivatives);
}

// A line from a to b, parameter = distance from a.
internal sealed class LineCurve(double[] a, double[] b) : CurveGeometry
{
    private readonly double[] direction = V3.Unit(V3.Sub(b, a));

    internal override double Start => 0;
    internal override double End => V3.Norm(V3.Sub(b, a));

    internal override double[] Evaluate(double t, int derivatives)
    {
        var values = new List<double>(V3.Add(a, V3.Mul(direction, t)));
        for (var k = 1; k <= derivatives; k++)
        {
            values.AddRange(k == 1 ? direction : [0, 0, 0]);
        }

        return values.ToArray();
    }
}

// A full circle around the unit axis, parameter = angle in radians.
internal sealed class CircleCurve(double[] center, double[] axis, double radius) : CurveGeometry
{
    private readonly (double[] U, double[] V) basis = V3.Basis(axis);

    internal override double Start => 0;
    internal override double End => 2 * Math.PI;

    internal override double[] Evaluate(double t, int derivatives)
    {
        var values = new List<double>();
        for (var k = 0; k <= derivatives; k++)
        {
            // The k-th derivative of cos/sin is the same pair shifted by k quarter turns.
            var angle = t + k * Math.PI / 2;
            var radial = V3.Add(V3.Mul(basis.U, radius * Math.Cos(angle)), V3.Mul(basis.V, radius * Math.Sin(angle)));
            values.AddRange(k == 0 ? V3.Add(center, radial) : radial);
        }

        return values.ToArray();
    }
}

// Small 3D vector helpers on double[3]; boxes are double[6] {min xyz, max xyz}.
internal static class V3
{
    internal static double[] Add(double[] a, double[] b) => [a[0] + b[0], a[1] + b[1], a[2] + b[2]];
    internal static double[] Sub(double[] a, double[] b) => [a[0] - b[0], a[1] - b[1], a[2] - b[2]];
    internal static double[] Mul(double[] a, double s) => [a[0] * s, a[1] * s, a[2] * s];
    internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    internal static double[] Cross(double[] a, double[] b) => [a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]];
    internal static double Norm(double[] a) => Math.Sqrt(Dot(a, a));
    internal static double[] Unit(double[] a) => Mul(a, 1 / Norm(a));

    // Two unit vectors u, v with u x v = axis.
    internal static (double[] U, double[] V) Basis(double[] axis)
    {
        double[] seed = Math.Abs(axis[0]) < 0.9 ? [1, 0, 0] : [0, 1, 0];
        var u = Unit(Cross(Cross(axis, seed), axis));
        return (u, Cross(axis, u));
    }

    internal static double[] BoxOf(IEnumerable<double[]> points)
    {
        double[] box = [double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue];
        foreach (var p in points)
        {
            for (var i = 0; i < 3; i++)
            {
                box[i] = Math.Min(box[i], p[i]);
                box[i + 3] = Math.Max(box[i + 3], p[i]);
            }
        }

        return box;
    }

    internal static double[] Union(double[] a, double[] b) => BoxOf([a[..3], a[3..], b[..3], b[3..]]);

    internal static double[] Translate(double[] box, double[] offset) => [.. Add(box[..3], offset), .. Add(box[3..], offset)];

    // The exact box of a circle: along each coordinate it reaches radius * sqrt(1 - axis_i^2).
    internal static double[] CircleBox(double[] center, double[] axis, double radius)
    {
        var reach = axis.Select(a => radius * Math.Sqrt(Math.Max(0, 1 - a * a))).ToArray();
        return [.. Sub(center, reach), .. Add(center, reach)];
    }

    internal static void AddTriangle(List<double> triangles, double[] a, double[] b, double[] c)
    {
        triangles.AddRange(a);
        triangles.AddRange(b);
        triangles.AddRange(c);
    }

    // Reads an array the program passes in (double[] or object[] of numbers).
    internal static double[] ToDoubles(object? value) => value switch
    {
        double[] doubles => doubles.ToArray(),
        Array array => array.Cast<object>().Select(Convert.ToDouble).ToArray(),
        _ => []
    };
}
