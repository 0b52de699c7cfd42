namespace AirDX.Windows.Core.Model;

/// <summary>Região de banda FM.</summary>
public enum FmRegion
{
    /// <summary>
    /// Region selection for band settings.
    /// </summary>
    Americas,
    Europe,
    Global,
}
