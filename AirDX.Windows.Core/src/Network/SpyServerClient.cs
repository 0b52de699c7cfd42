/*
 * Speaks the Spyserver TCP protocol as a client. ConnectAsync opens the socket, sends Hello, waits
 * for DeviceInfo and then ClientSync, and then starts a background read loop. That loop parses
 * framed messages, raises status events and routes IQ and FFT bodies into bounded channels that
 * drop their oldest item when full. Every setting sent is remembered in _settings, so that after a
 * read failure not caused by Disconnect, ReconnectAsync can reopen the link and replay them all.
 * Writes are serialized by _sendLock and their errors are swallowed, which leaves detecting a
 * broken link to the reader.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Radio;

namespace AirDX.Windows.Core.Network;

/// <summary>
/// Cliente TCP do protocolo Spyserver: handshake, leitor de mensagens, configurações e
/// reconexão automática quando o link cai sem Disconnect().
/// </summary>
public sealed class SpyServerClient : IIqSource
{
    public const int MaxReconnectAttempts = 3;
    /// <summary>
    /// One token covers both the TCP connect and the whole handshake, because OpenAsync links this
    /// limit to the caller's token.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReconnectPause = TimeSpan.FromSeconds(1);

    // Os canais vivem tanto quanto o cliente: só Dispose os completa.
    private readonly Channel<IQPacket> _iq = Channel.CreateBounded<IQPacket>(
        new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Because FullMode is DropOldest, TryWrite in Dispatch does not block the reader; a slow
    /// consumer loses the oldest items instead.
    /// </summary>
    private readonly Channel<FftFrame> _fft = Channel.CreateBounded<FftFrame>(
        new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest });

    // Último valor enviado de cada configuração, reenviado na reconexão.
    private readonly Dictionary<int, uint> _settings = new();
    /// <summary>
    /// Allows one write at a time, so messages from callers and from the reconnect replay are not
    /// interleaved on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _readerCts;
    private string _host = "";
    private int _port;
    private long _packetsTotal;

    public DeviceInfo? DeviceInfo { get; private set; }
    /// <summary>
    /// _stream is set only after a complete handshake and cleared by Close, so this is false while
    /// reconnect attempts are running.
    /// </summary>
    public bool Connected => _stream is not null;
    public ChannelReader<IQPacket> IqPackets => _iq.Reader;
    public ChannelReader<FftFrame> FftFrames => _fft.Reader;
    /// <summary>
    /// StartStreamAsync sends this value, and SetFftDecimationAsync updates it.
    /// </summary>
    public int FftDecimation { get; set; }
    public event Action<SpyServerEvent>? OnEvent;

    /// <summary>
    /// Drops any previous link and clears its remembered settings first, so settings meant for an
    /// earlier server are never replayed to the new one. Handshake errors, including the
    /// TimeoutException, reach the caller, and the reader starts only after a successful handshake.
    /// </summary>
    public async Task<DeviceInfo> ConnectAsync(string target, int port, CancellationToken ct = default)
    {
        Disconnect();
        lock (_settings) _settings.Clear();
        _host = target;
        _port = port;
        var info = await OpenAsync(ct).ConfigureAwait(false);
        StartReader();
        return info;
    }

    public void Disconnect()
    {
        // Cancelling the reader before closing makes ReadLoopAsync see cancellation and return,
        // instead of treating the closed socket as a dropped link and reconnecting.
        _readerCts?.Cancel();
        _readerCts = null;
        Close();
    }

    private void Close()
    {
        // Clears _stream before disposing so that SendAsync and the reader stop using it. Close
        // leaves the reader running, which is how the read loop and ReconnectAsync reuse it
        // between attempts.
        _stream = null;
        try { _tcp?.Dispose(); } catch { }
        _tcp = null;
    }

    // Conecta, manda o Hello e espera DeviceInfo e o primeiro ClientSync.
    private async Task<DeviceInfo> OpenAsync(CancellationToken ct)
    {
        // Caller cancellation and the HandshakeTimeout limit both cancel this one linked token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(HandshakeTimeout);
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false);
            var stream = tcp.GetStream();

            // Hello body: the protocol version as a little-endian uint32, followed by the ASCII
            // client id.
            var name = Encoding.ASCII.GetBytes(SpyServerProtocol.ClientId);
            var hello = new byte[4 + name.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(hello, SpyServerProtocol.ProtocolVersion);
            name.CopyTo(hello, 4);
            await stream.WriteAsync(Command(SpyServerProtocol.Command.Hello, hello), timeout.Token).ConfigureAwait(false);

            DeviceInfo? info = null;
            ClientSync? sync = null;
            // Other messages are discarded, and so is a ClientSync that arrives before any
            // DeviceInfo; only the timeout ends a wait that never completes.
            while (sync is null)
            {
                var (kind, _, body) = await ReadMessageAsync(stream, timeout.Token).ConfigureAwait(false);
                if (kind == SpyServerProtocol.MessageType.DeviceInfo) info = ParseDeviceInfo(body);
                else if (kind == SpyServerProtocol.MessageType.ClientSync && info is not null) sync = ParseSync(body);
            }

            // Fields are assigned only after a complete handshake, so a failed attempt leaves them
            // as Close left them.
            _tcp = tcp;
            _stream = stream;
            DeviceInfo = info;
            // info cannot be null here, because sync is accepted only after info has been set.
            OnEvent?.Invoke(new SpyServerEvent.DeviceReady(info!));
            OnEvent?.Invoke(new SpyServerEvent.Sync(sync));
            return info!;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            tcp.Dispose();
            throw new TimeoutException($"Sem resposta de {_host}:{_port}");
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each reader gets its own token source, and Disconnect cancels only the current one. The task
    /// is started without being awaited.
    /// </summary>
    private void StartReader()
    {
        var cts = new CancellationTokenSource();
        _readerCts = cts;
        _ = Task.Run(() => ReadLoopAsync(cts.Token));
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        long bytes = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A null stream means Close has run, so this takes the same reconnect path as a
                // read error.
                var stream = _stream ?? throw new IOException("Conexão fechada");
                var (kind, streamType, body) = await ReadMessageAsync(stream, ct).ConfigureAwait(false);
                // Counts header plus body bytes toward the throughput figure.
                bytes += SpyServerProtocol.MessageHeaderSize + body.Length;
                _packetsTotal++;
                Dispatch(kind, streamType, body);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation closes the socket and tries to reconnect. If
                // every attempt fails, the loop ends, and no reading happens again until
                // ConnectAsync is called.
                Close();
                if (!await ReconnectAsync(ex.Message, ct).ConfigureAwait(false)) return;
            }

            if (clock.ElapsedMilliseconds >= 1000)
            {
                // Reports bytes per second over the elapsed window: 300000 bytes in 1200 ms gives
                // 250000. This check runs only after a message or a failure, so a silent link
                // delays the report.
                OnEvent?.Invoke(new SpyServerEvent.Throughput((int)(bytes * 1000 / clock.ElapsedMilliseconds), _packetsTotal));
                bytes = 0;
                clock.Restart();
            }
        }
    }

    private void Dispatch(int kind, int streamType, byte[] body)
    {
        // Unknown kinds, and IQ or FFT kinds arriving on a different stream type, are ignored
        // without any event.
        switch (kind)
        {
            case SpyServerProtocol.MessageType.ClientSync:
                OnEvent?.Invoke(new SpyServerEvent.Sync(ParseSync(body)));
                break;
            case >= SpyServerProtocol.MessageType.Uint8Iq and <= SpyServerProtocol.MessageType.FloatIq
                when streamType == SpyServerProtocol.StreamType.Iq:
                // Uint8Iq..FloatIq correspondem a SampleFormat 1..4; bytes por par I,Q: 2, 4, 6, 8.
                var format = kind - SpyServerProtocol.MessageType.Uint8Iq + 1;
                // Counts I,Q pairs: a 4096-byte Int16 body (format 2) holds 4096 / 4 = 1024 pairs.
                _iq.Writer.TryWrite(new IQPacket(format, body.Length / (2 * format), body));
                break;
            case SpyServerProtocol.MessageType.Uint8Fft when streamType == SpyServerProtocol.StreamType.Fft:
                _fft.Writer.TryWrite(new FftFrame(body));
                break;
        }
    }

    // Até 3 tentativas com pausa; na volta reenvia todas as configurações lembradas.
    private async Task<bool> ReconnectAsync(string reason, CancellationToken ct)
    {
        // Each attempt waits ReconnectPause, redoes the full handshake and replays the settings. A
        // failure at any step uses up that attempt, and its message becomes the reason reported
        // once all attempts are spent.
        for (var attempt = 1; attempt <= MaxReconnectAttempts; attempt++)
        {
            OnEvent?.Invoke(new SpyServerEvent.Reconnecting(attempt));
            try
            {
                await Task.Delay(ReconnectPause, ct).ConfigureAwait(false);
                await OpenAsync(ct).ConfigureAwait(false);
                KeyValuePair<int, uint>[] settings;
                // Ordering by the bool puts false before true, so StreamingEnabled is replayed
                // last, after every other setting has been restored. The copy is taken under the
                // lock because SetSettingAsync can write the dictionary at the same time.
                lock (_settings) settings = [.. _settings.OrderBy(s => s.Key == SpyServerProtocol.Setting.StreamingEnabled)];
                foreach (var (id, value) in settings)
                    await SendAsync(Command(SpyServerProtocol.Command.SetSetting, SettingBody(id, value))).ConfigureAwait(false);
                OnEvent?.Invoke(new SpyServerEvent.Reconnected());
                return true;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                Close();
                reason = ex.Message;
            }
        }
        // Reached only after MaxReconnectAttempts failures, carrying the last failure's message.
        OnEvent?.Invoke(new SpyServerEvent.ConnectionLost(reason));
        return false;
    }

    // ---------- Configurações ----------

    private Task SetSettingAsync(int id, uint value)
    {
        // The value is stored before sending, so it is replayed on reconnect even if this send is
        // dropped because the link is down.
        lock (_settings) _settings[id] = value;
        return SendAsync(Command(SpyServerProtocol.Command.SetSetting, SettingBody(id, value)));
    }

    // Falha de escrita não sobe: o leitor percebe a queda e cuida da reconexão.
    private async Task SendAsync(byte[] message)
    {
        // Reads the stream reference once; when the link is down, the message is silently dropped.
        var stream = _stream;
        if (stream is null) return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await stream.WriteAsync(message).ConfigureAwait(false); }
        catch (Exception) { }
        finally { _sendLock.Release(); }
    }

    /// <summary>format = posição na lista Uint8/Int16/Int24/Float (SampleFormat 1..4).</summary>
    public Task SetIqFormatAsync(int format) => SetSettingAsync(SpyServerProtocol.Setting.IqFormat, (uint)format + 1);
    public Task SetDecimationAsync(int stage) => SetSettingAsync(SpyServerProtocol.Setting.IqDecimation, (uint)stage);
    /// <summary>
    /// The cast keeps only the low 32 bits of hz, so frequencies are expected to stay below 2^32
    /// Hz, about 4.29 GHz; the same holds for SetFftFrequencyAsync.
    /// </summary>
    public Task SetFrequencyAsync(long hz) => SetSettingAsync(SpyServerProtocol.Setting.IqFrequency, (uint)hz);
    public Task SetDigitalGainAutoAsync() => SetSettingAsync(SpyServerProtocol.Setting.IqDigitalGain, 0xFFFFFFFF);
    public Task SetGainAsync(int index) => SetSettingAsync(SpyServerProtocol.Setting.Gain, (uint)index);

    /// <summary>
    /// Mode, FFT format, display width and FFT decimation are sent first and streaming is enabled
    /// last, so the server starts streaming already configured. Every value is also stored for
    /// replay.
    /// </summary>
    public async Task StartStreamAsync()
    {
        await SetSettingAsync(SpyServerProtocol.Setting.StreamingMode, SpyServerProtocol.StreamMode.FftIq).ConfigureAwait(false);
        await SetSettingAsync(SpyServerProtocol.Setting.FftFormat, SpyServerProtocol.SampleFormat.Uint8).ConfigureAwait(false);
        await SetSettingAsync(SpyServerProtocol.Setting.FftDisplayPixels, SpyServerProtocol.FftDisplayPixels).ConfigureAwait(false);
        await SetSettingAsync(SpyServerProtocol.Setting.FftDecimation, (uint)FftDecimation).ConfigureAwait(false);
        await SetSettingAsync(SpyServerProtocol.Setting.StreamingEnabled, 1).ConfigureAwait(false);
    }

    public Task StopStreamAsync() => SetSettingAsync(SpyServerProtocol.Setting.StreamingEnabled, 0);

    public async Task SetFftDbAsync(int offsetDb, int rangeDb)
    {
        // unchecked keeps the two's-complement bits of a negative offset: -10 is sent as
        // 0xFFFFFFF6.
        await SetSettingAsync(SpyServerProtocol.Setting.FftDbOffset, unchecked((uint)offsetDb)).ConfigureAwait(false);
        await SetSettingAsync(SpyServerProtocol.Setting.FftDbRange, (uint)rangeDb).ConfigureAwait(false);
    }

    public Task SetFftFrequencyAsync(long hz) => SetSettingAsync(SpyServerProtocol.Setting.FftFrequency, (uint)hz);

    public Task SetFftDecimationAsync(int stage)
    {
        // Stored so that a later StartStreamAsync resends the same stage.
        FftDecimation = stage;
        return SetSettingAsync(SpyServerProtocol.Setting.FftDecimation, (uint)stage);
    }

    /// <summary>
    /// O estágio mais alto (menor taxa) cuja banda útil ainda cabe bandwidthKhz; sem nenhum,
    /// o estágio mínimo do dispositivo.
    /// </summary>
    public static int ComputeDecimationStage(DeviceInfo info, int bandwidthKhz)
    {
        // Each stage halves the bandwidth (MaximumBandwidth >> stage), and stages are tried from
        // the narrowest down. With 2,400,000, five stages and minimum 1: 200 kHz fails at stage 4
        // (150,000) and passes at stage 3 (300,000). For 2400 kHz, stages 4 to 2 are too narrow,
        // and the loop stops above the minimum, so the result is 1.
        for (var stage = info.DecimationStageCount - 1; stage > info.MinimumIQDecimation; stage--)
        {
            if ((info.MaximumBandwidth >> stage) >= bandwidthKhz * 1000L) return stage;
        }
        return info.MinimumIQDecimation;
    }

    // ---------- Fio ----------

    private static byte[] Command(int command, byte[] body)
    {
        // Command frame: 4-byte command id, then 4-byte body length, then the body, all
        // little-endian.
        var msg = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(msg, (uint)command);
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(4), (uint)body.Length);
        body.CopyTo(msg, 8);
        return msg;
    }

    private static byte[] SettingBody(int id, uint value)
    {
        // Setting body: 4-byte setting id followed by the 4-byte value.
        var body = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(body, (uint)id);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), value);
        return body;
    }

    // Cabeçalho: ProtocolId, MessageType, StreamType, SequenceNumber, BodySize.
    private static async Task<(int Kind, int StreamType, byte[] Body)> ReadMessageAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[SpyServerProtocol.MessageHeaderSize];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        // The header fields are 4-byte words at offsets 0, 4, 8, 12 and 16, and only the low 16
        // bits of the message-type word are kept. ReadExactlyAsync throws if the stream ends
        // mid-message, and the read loop treats that as a dropped link.
        var kind = (int)(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) & 0xFFFF);
        var streamType = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16))];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (kind, streamType, body);
    }

    /// <summary>
    /// index counts 32-bit words, not bytes: index 3 reads bytes 12 to 15.
    /// </summary>
    private static uint U32(byte[] body, int index) => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(index * 4));

    /// <summary>
    /// Reads the first twelve words in order; a body shorter than 48 bytes throws, which fails the
    /// handshake.
    /// </summary>
    private static DeviceInfo ParseDeviceInfo(byte[] b) => new(
        (int)U32(b, 0), U32(b, 1), U32(b, 2), U32(b, 3), (int)U32(b, 4), (int)U32(b, 5),
        (int)U32(b, 6), U32(b, 7), U32(b, 8), (int)U32(b, 9), (int)U32(b, 10), (int)U32(b, 11));

    /// <summary>
    /// The first word becomes a flag (nonzero means true), followed by eight words; the body needs
    /// at least 36 bytes.
    /// </summary>
    private static ClientSync ParseSync(byte[] b) => new(
        U32(b, 0) != 0, U32(b, 1), U32(b, 2), U32(b, 3), U32(b, 4), U32(b, 5), U32(b, 6), U32(b, 7), U32(b, 8));

    /// <summary>
    /// Completes the channels after disconnecting, so consumers of IqPackets and FftFrames see the
    /// end. Data from any later connection can no longer be written to them.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        _iq.Writer.TryComplete();
        _fft.Writer.TryComplete();
    }
}
