using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq.Expressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

internal readonly record struct InterfaceProjectionRect : IEquatable<InterfaceProjectionRect>
{
    public InterfaceProjectionRect(double UMin, double UMax, double VMin, double VMax)
    {
        this.UMin = UMin;
        this.UMax = UMax;
        this.VMin = VMin;
        this.VMax = VMax;
    }

    public double UMin { get; init; }
    public double UMax { get; init; }
    public double VMin { get; init; }
    public double VMax { get; init; }

    public double Area => Math.Max(1d, (UMax - UMin) * (VMax - VMin));

    public void Deconstruct(out double UMin, out double UMax, out double VMin, out double VMax)
    {
        UMin = this.UMin;
        UMax = this.UMax;
        VMin = this.VMin;
        VMax = this.VMax;
    }
}
