using AirDX.Windows.Core.Model;

namespace AirDX.Windows.App.Controls;

/// <summary>Cópia imutável publicada pelo host para a UI renderizar um frame consistente.</summary>
public sealed record SpectrumRenderSnapshot(
    byte[] Bins,
    long CenterHz,
    long SpanHz,
    long TunedHz,
    int ChannelBwKhz,
    FmRegion Region = FmRegion.Global);
