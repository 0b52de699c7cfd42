namespace AirDX.Windows.Core.Network;

/// <summary>Bloco de amostras IQ intercaladas como chegaram do servidor; Format é um SampleFormat.</summary>
public sealed record IQPacket(int Format, int SampleCount, byte[] RawBytes);
