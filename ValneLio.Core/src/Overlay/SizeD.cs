namespace ValneLio.Core.Overlay;

/// <summary>A width and height in device-independent pixels.</summary>
public readonly record struct SizeD(double W, double H);
