using AirDX.Windows.Core.Radio;

namespace AirDX.Windows.App;

/// <summary>O único RadioEngine do programa; o App o descarta na saída.</summary>
public static class Radio
{
    public static RadioEngine Engine { get; } = new();
}
