// Plain stand-in for the SolidWorks host: SolidWorks is not rebuilt here; the stand-in
// answers from a small JSON model file. The application (open documents, user
// preferences) and the math objects.
using System.Text.Json;

namespace SolidWorks.Interop.sldworks;

public class SldWorks
{
    // Error codes the stand-in sets.
    private const int GenericError = 1;
    private const int FileNotFoundError = 2;

    private readonly List<ModelDoc2> documents = new();
    private readonly Dictionary<int, bool> toggles = new();
    private readonly MathUtility mathUtility = new();

    // Opens the model file at fileName: an assembly for .SLDASM, else a part. A document
    // already open is given back as it is. warnings is 1 when a component file could not be read.
    public ModelDoc2? OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
    {
        errors = 0;
        warnings = 0;
        if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
        {
            errors = FileNotFoundError;
            return null;
        }

        var pathName = Path.GetFullPath(fileName);
        if (Find(pathName) is ModelDoc2 open)
        {
            return open;
        }

        ModelDoc2 document;
        try
        {
            var model = ModelFile.Load(pathName);
            document = pathName.EndsWith(".SLDASM", StringComparison.OrdinalIgnoreCase)
                ? new AssemblyDoc(pathName, model)
                : new PartDoc(pathName, model);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            errors = GenericError;
            return null;
        }

        warnings = document.OpenWarnings;
        documents.Add(document);
        return document;
    }

    // The open document whose title or path is name, else null with errors set.
    public object? ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors)
    {
        var document = Find(name);
        errors = document is null ? GenericError : 0;
        return document;
    }

    public void CloseDoc(string name)
    {
        if (Find(name) is ModelDoc2 document)
        {
            documents.Remove(document);
        }
    }

    public MathUtility GetMathUtility() => mathUtility;

    public bool GetUserPreferenceToggle(int preference) => toggles.GetValueOrDefault(preference);

    public void SetUserPreferenceToggle(int preference, bool value)
    {
        toggles[preference] = value;
    }

    // No integer preference is ever set, so every one reads as 0.
    public int GetUserPreferenceIntegerValue(int preference) => 0;

    private ModelDoc2? Find(string name) =>
        documents.FirstOrDefault(document =>
            document.GetTitle().Equals(name, StringComparison.OrdinalIgnoreCase)
            || document.GetPathName().Equals(name, StringComparison.OrdinalIgnoreCase));
}

public class MathUtility
{
    internal MathUtility()
    {
    }

    public MathPoint CreatePoint(object arrayData) => new(V3.ToDoubles(arrayData));

    public MathTransform CreateTransform(object arrayData) => new(V3.ToDoubles(arrayData));
}

// ArrayData: rotation 3x3 row-major [0..8], translation in metres [9..11], scale [12], [13..15] = 0.
public class MathTransform
{
    private readonly double[] data;

    internal MathTransform(double[] data)
    {
        if (data.Length != 16)
        {
            throw new ArgumentException("A transform takes 16 values.", nameof(data));
        }

        this.data = data;
    }

    public object ArrayData => data.ToArray();

    // p' = scale * (p * R) + translation, with p a row vector.
    internal double[] Apply(double[] p) =>
    [
        data[12] * (p[0] * data[0] + p[1] * data[3] + p[2] * data[6]) + data[9],
        data[12] * (p[0] * data[1] + p[1] * data[4] + p[2] * data[7]) + data[10],
        data[12] * (p[0] * data[2] + p[1] * data[5] + p[2] * data[8]) + data[11]
    ];
}

public class MathPoint
{
    private readonly double[] point;

    internal MathPoint(double[] point)
    {
        if (point.Length != 3)
        {
            throw new ArgumentException("A point takes 3 values.", nameof(point));
        }

        this.point = point;
    }

    public object ArrayData => point.ToArray();

    public MathPoint MultiplyTransform(MathTransform transform) => new(transform.Apply(point));
}
