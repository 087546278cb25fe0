namespace ValneLio.Core.Text;

/// <summary>How a complexity expression grows: its polynomial degree, or faster than any polynomial.</summary>
internal readonly record struct ComplexityGrowth(double Degree, bool SuperPolynomial = false, double? Value = null)
{
    /// <summary>
    /// Degree 0 and not super-polynomial, so Classify rates it Good.
    /// </summary>
    public static readonly ComplexityGrowth Constant = new(0);
}
