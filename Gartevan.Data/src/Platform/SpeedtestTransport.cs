/*
 * RunAsync drives the phases in order on one HttpClient and reports each through onProgress with
 * its stage: server choice, latency samples, download, upload, loss. The injected clock checks the
 * batch expiry before the first ping, before download and before upload, and it also stamps the
 * result. Download spends the byte budget first, so upload only gets what is left. A handler
 * passed in is not disposed with the client, so the caller keeps owning it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Platform;

/// <summary>
/// Runs one speed test against a <see cref="SpeedtestBatch"/>: picks the server with the lowest HTTP latency, measures
/// latency and jitter, downloads for DownloadSeconds, uploads for UploadSeconds, then sends LossPackets UDP packets.
/// Download and upload share MaxBytes: a phase that hits the budget is a lower bound, and an upload with no budget left
/// is not measured (null). Every request carries "Authorization: Bearer {Token}". A server without UDP settings gives
/// no loss figure (null). Loss packets are 32 bytes: the first 8 bytes of SHA-256(key), an 8-byte sequence number and
/// the first 16 bytes of HMAC-SHA256(key, sequence); the server echoes each valid one.
/// </summary>
public sealed class SpeedtestTransport(HttpMessageHandler? handler, Func<DateTimeOffset> now) : IDisposable
{
    /// <summary>
    /// Latency is the mean of these pings and jitter is the mean gap between neighbouring ones, so
    /// 8 samples give 7 gaps.
    /// </summary>
    private const int LatencySamples = 8;
    /// <summary>
    /// Largest single request in a transfer; a 10 MB budget goes out as chunks of 4, 4 and 2 MB.
    /// </summary>
    private const int ChunkBytes = 4 * 1024 * 1024;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// How long echoes are still collected after the last loss packet is sent.
    /// </summary>
    private static readonly TimeSpan LossWait = TimeSpan.FromSeconds(2);
    private readonly HttpClient http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);

    public async Task<SpeedtestMeasurement> RunAsync(SpeedtestBatch batch, bool throughVpn, Action<SpeedtestProgress> onProgress, CancellationToken ct)
    {
        CheckExpiry(batch);
        if (batch.Servers.Count == 0) throw new InvalidDataException("测速服务器列表为空");
        onProgress(new SpeedtestProgress("selecting", null, 0, SpeedtestStage.SelectingServer));
        SpeedtestServer? server = null;
        var best = double.MaxValue;
        // Each candidate is pinged once and the lowest time wins; an HttpRequestException skips
        // the candidate, but any other exception, such as cancellation, ends the run.
        foreach (var candidate in batch.Servers)
        {
            try
            {
                var latency = await PingAsync(candidate, ct);
                if (latency < best) (best, server) = (latency, candidate);
            }
            catch (HttpRequestException) { }
        }
        if (server is null) throw new IOException("测速服务器暂时不可用");
        onProgress(new SpeedtestProgress("selected", null, 0, SpeedtestStage.SelectedServer, server.Name));

        var samples = new List<double>();
        // These pings go to the chosen server only, and a failure here is not caught.
        for (var i = 0; i < LatencySamples; i++) samples.Add(await PingAsync(server, ct));
        // Example: samples 20, 24 and 21 ms give gaps of 4 and 3, so jitter is 3.5 ms.
        var jitter = samples.Zip(samples.Skip(1), (a, b) => Math.Abs(a - b)).Average();

        CheckExpiry(batch);
        // Example: a MaxBytes of 100 MB with 60 MB downloaded leaves 40 MB for upload; if download
        // used it all, upload stays null and uploadBound stays false.
        var budget = batch.MaxBytes;
        var (download, downloaded, downloadBound) = await TransferAsync(server, true, batch.DownloadSeconds, budget, 0, onProgress, ct);
        budget -= downloaded;
        double? upload = null;
        long uploaded = 0;
        var uploadBound = false;
        if (budget > 0)
        {
            CheckExpiry(batch);
            (upload, uploaded, uploadBound) = await TransferAsync(server, false, batch.UploadSeconds, budget, downloaded, onProgress, ct);
        }
        double? loss = null;
        // Loss is measured only when the server has host, port and key and LossPackets is
        // positive.
        if (server is { UdpHost: { } host, UdpPort: { } port, UdpKey: { } key } && batch.LossPackets > 0)
        {
            onProgress(new SpeedtestProgress("loss", null, downloaded + uploaded, SpeedtestStage.Loss, server.Name));
            loss = await LossAsync(host, port, key, batch.LossPackets, ct);
        }
        // Reported latency is the mean of the chosen server's samples, not its selection ping.
        return new SpeedtestMeasurement(now(), server.Name, throughVpn, download, upload, samples.Average(), jitter, loss,
            downloaded + uploaded, downloadBound, uploadBound);
    }

    private void CheckExpiry(SpeedtestBatch batch)
    {
        if (now() > batch.ExpiresAt) throw new InvalidOperationException("测速参数已经过期");
    }

    private HttpRequestMessage Request(HttpMethod method, Uri url, SpeedtestServer server)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.Token);
        return request;
    }

    /// <summary>One HTTP round trip to the ping URL, in milliseconds.</summary>
    private async Task<double> PingAsync(SpeedtestServer server, CancellationToken ct)
    {
        using var request = Request(HttpMethod.Get, server.PingUrl, server);
        // Timed until the response headers arrive; the body is never read.
        var clock = Stopwatch.StartNew();
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        return clock.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Downloads (GET {DownloadUrl}?bytes=n) or uploads (POST to UploadUrl) chunk after chunk until the seconds are up or
    /// the budget is spent; answers Mbps, the bytes moved and whether the budget ended it.
    /// </summary>
    private async Task<(double Mbps, long Bytes, bool Bound)> TransferAsync(SpeedtestServer server, bool down, int seconds,
        long budget, long before, Action<SpeedtestProgress> onProgress, CancellationToken ct)
    {
        var stage = down ? SpeedtestStage.Download : SpeedtestStage.Upload;
        var phase = down ? "download" : "upload";
        var clock = Stopwatch.StartNew();
        // A seconds value below 1 is raised to 1 second.
        var limit = TimeSpan.FromSeconds(Math.Max(1, seconds));
        var buffer = new byte[81920];
        long moved = 0;
        var reported = TimeSpan.Zero;
        // Cancels only this phase when the time is up; the caller's token still cancels it too.
        using var phaseTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        phaseTimeout.CancelAfter(limit);
        // Adds the bytes and reports at most once per ProgressInterval, with the rate so far and a
        // byte count that includes earlier phases through before.
        void Count(int bytes)
        {
            moved += bytes;
            if (clock.Elapsed - reported < ProgressInterval) return;
            reported = clock.Elapsed;
            onProgress(new SpeedtestProgress(phase, Mbps(moved, clock.Elapsed), before + moved, stage, server.Name));
        }
        // When the phase timeout fires, the transfer ends normally with what has moved so far; a
        // cancellation by the caller is not caught and propagates.
        try
        {
            while (moved < budget)
            {
                var size = (int)Math.Min(ChunkBytes, budget - moved);
                if (down)
                {
                    // bytes=size is joined with & when the download URL already has a query, and
                    // with ? otherwise.
                    using var request = Request(HttpMethod.Get, new Uri(server.DownloadUrl + (server.DownloadUrl.Query.Length > 0 ? "&" : "?") + "bytes=" + size), server);
                    using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, phaseTimeout.Token);
                    response.EnsureSuccessStatusCode();
                    await using var body = await response.Content.ReadAsStreamAsync(phaseTimeout.Token);
                    int read, total = 0;
                    // Reads no more than the requested size, and stops early if the body ends.
                    while (total < size && (read = await body.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, size - total)), phaseTimeout.Token)) > 0)
                    {
                        total += read;
                        Count(read);
                    }
                    // An empty body ends the phase instead of asking again.
                    if (total == 0) break;
                }
                else
                {
                    using var request = Request(HttpMethod.Post, server.UploadUrl, server);
                    request.Content = new CountingContent(size, buffer, Count);
                    using var response = await http.SendAsync(request, phaseTimeout.Token);
                    response.EnsureSuccessStatusCode();
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        // Elapsed time is capped at the limit; e.g. 12 MB moved with a 10 s limit gives 12·8/10 =
        // 9.6 Mbps.
        var elapsed = clock.Elapsed < limit ? clock.Elapsed : limit;
        // Bound is true when the budget, not the clock, ended the phase.
        return (Mbps(moved, elapsed), moved, moved >= budget);
    }

    /// <summary>
    /// Decimal megabits per second: 25,000,000 bytes in 2 s is 100 Mbps; a zero duration gives 0.
    /// </summary>
    private static double Mbps(long bytes, TimeSpan elapsed) =>
        elapsed <= TimeSpan.Zero ? 0 : bytes * 8 / elapsed.TotalSeconds / 1_000_000;

    /// <summary>Sends the packets, waits up to two seconds after the last for their echoes, and answers the percentage lost.</summary>
    private static async Task<double> LossAsync(string host, int port, string key, int packets, CancellationToken ct)
    {
        var secret = Encoding.UTF8.GetBytes(key);
        // Key id: the first 8 bytes of SHA-256 of the key's UTF-8 bytes. It starts every packet,
        // and replies that do not begin with it are ignored.
        var keyId = SHA256.HashData(secret).AsSpan(0, 8).ToArray();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // Only IPv4 addresses are asked for, and the first one resolved is used.
        var address = (await System.Net.Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct)).First();
        udp.Connect(address, port);
        // A set, so an echo received twice counts once.
        var echoed = new HashSet<long>();
        using var stopReceiving = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Receives until stopReceiving fires or the socket fails, and both end the loop quietly.
        var receiving = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var reply = (await udp.ReceiveAsync(stopReceiving.Token)).Buffer;
                    // The sequence is read back from bytes 8–15 with the same BitConverter byte
                    // order used to write it.
                    if (reply.Length == 32 && reply.AsSpan(0, 8).SequenceEqual(keyId)) echoed.Add(BitConverter.ToInt64(reply, 8));
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
        }, CancellationToken.None);
        // With a 10 ms pause after each packet, 100 packets take at least about one second to
        // send.
        for (long sequence = 0; sequence < packets; sequence++)
        {
            var packet = new byte[32];
            keyId.CopyTo(packet, 0);
            BitConverter.GetBytes(sequence).CopyTo(packet, 8);
            // Bytes 16–31 are the first 16 bytes of HMAC-SHA256 over the 8 sequence bytes.
            HMACSHA256.HashData(secret, packet.AsSpan(8, 8)).AsSpan(0, 16).CopyTo(packet.AsSpan(16));
            await udp.SendAsync(packet, ct);
            await Task.Delay(10, ct);
        }
        stopReceiving.CancelAfter(LossWait);
        await receiving;
        // A caller cancellation during the wait ends the receiver quietly, so it is raised here
        // instead of returning a loss figure.
        ct.ThrowIfCancellationRequested();
        // Only sequences that were sent are counted; e.g. 97 of 100 echoed gives 3%.
        return (packets - echoed.Count(s => s < packets)) * 100d / packets;
    }

    /// <summary>An upload body of <c>bodyLength</c> bytes that reports each write as it goes.</summary>
    private sealed class CountingContent(int bodyLength, byte[] buffer, Action<int> sent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            // Writes the same buffer until bodyLength bytes are sent; 4 MB with the 80 KB buffer
            // is 51 full writes and one of 16 KB.
            for (var left = bodyLength; left > 0;)
            {
                var size = Math.Min(left, buffer.Length);
                await stream.WriteAsync(buffer.AsMemory(0, size), cancellationToken);
                left -= size;
                sent(size);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// A known length lets the request carry a Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = bodyLength; return true; }
    }

    /// <summary>
    /// Disposes the client; a handler passed to the constructor is left to its owner.
    /// </summary>
    public void Dispose() => http.Dispose();
}
