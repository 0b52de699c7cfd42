namespace AirDX.Windows.Core.Network;

/// <summary>Um quadro do espectro: um byte por pixel, da frequência mais baixa para a mais alta.</summary>
public sealed record FftFrame(byte[] Bins);
