using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Presentation.Search;

namespace Gartevan.Data.Network;

public enum ResourceDownloadState { Pending, Active, Paused, Failed }

/// <summary>One task of the queue: its history entry, state and bytes so far (Total null when the server did not say).</summary>
public sealed record ResourceDownloadSnapshot(Gartevan.Data.Local.DownloadHistoryEntry Entry, ResourceDownloadState State, long Received, long? Total);

/// <summary>
/// The queue's tasks. <paramref name="Sequence"/> grows with every change, so a later snapshot can be told from an
/// older one; <paramref name="Revision"/> grows when the shared download history changed.
/// </summary>
public sealed record ResourceQueueSnapshot(long Sequence, long Revision, IReadOnlyList<ResourceDownloadSnapshot> Tasks);

/// <summary>
/// Saves web resources (images, video, audio, files) in the background, one at a time in the order queued, with
/// the HttpClient it is given (which carries no login credentials of the page). A file is written beside its
/// target as "{path}.part" and moved over the target once complete. A paused, failed or stopped task keeps its part
/// file; queued again (EnqueueAsync with its history id) it resumes with a range request ("Range: bytes=N-" with
/// "If-Range" naming the version fetched), and starts over when the server does not support ranges or the file
/// changed. Every task's state is written to the <see cref="DownloadHistoryStore"/> shared with the browser view
/// ("active" while queued or running, "interrupted" when paused or failed, "completed"), and the unfinished tasks
/// are kept in the secure store under "resource-download-queue", so <see cref="RestoreAsync"/> takes them up again
/// at the next start. Quitting is a handshake: <see cref="StopAsync"/> refuses new work and stops the running task
/// (to be resumed later), <see cref="ResumeAdmissionAsync"/> undoes it when the quit does not go ahead.
/// <see cref="Changed"/> may be raised on any thread.
/// </summary>
public sealed class ResourceDownloadQueue
{
    private const string Name = "resource-download-queue";
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);
    private readonly HttpClient http;
    private readonly DownloadHistoryStore history;
    private readonly ISecureStore store;
    private readonly Lock sync = new();
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly List<Job> jobs = [];
    private long sequence;
    private long revision;
    private bool admitting = true;
    private Job? running;

    public ResourceDownloadQueue(HttpClient http, DownloadHistoryStore history, ISecureStore store)
    {
        this.http = http;
        this.history = history;
        this.store = store;
    }

    public event Action<ResourceQueueSnapshot>? Changed;

    public ResourceQueueSnapshot Snapshot()
    {
        lock (sync) return new ResourceQueueSnapshot(sequence, revision, [.. jobs.Select(x => x.Snapshot())]);
    }

    /// <summary>
    /// Queues a resource to be saved at <paramref name="path"/>. With <paramref name="historyId"/> it takes up that
    /// record's task again (resuming its part file when it has one). Returns once the task is kept; refused with
    /// InvalidOperationException while the queue is stopped.
    /// </summary>
    public async Task EnqueueAsync(Uri url, string kind, string path, string? historyId, CancellationToken ct)
    {
        if (!BrowserAddress.IsAllowed(url)) throw new ArgumentException("Only http(s) resources can be saved.", nameof(url));
        ct.ThrowIfCancellationRequested();
        Job job;
        lock (sync)
        {
            if (!admitting) throw new InvalidOperationException("下载队列正在停止，请稍后重试。");
            var held = historyId is null ? null : jobs.Find(x => x.Id == historyId);
            if (held is { State: ResourceDownloadState.Pending or ResourceDownloadState.Active }) return;
            job = held ?? new Job { Id = historyId ?? Guid.NewGuid().ToString("N"), Url = url, Kind = kind, Path = path };
            // Another address or another place means another file: the part file and its version no longer apply.
            if (job.Url != url || job.Path != path) { DeletePart(job); job.Validator = null; }
            (job.Url, job.Kind, job.Path, job.State) = (url, kind, path, ResourceDownloadState.Pending);
            if (held is null) jobs.Add(job);
        }
        await RecordAsync(job, true, CancellationToken.None);
        Pump();
    }

    /// <summary>Pauses a queued or running task; its record then offers to continue. An unknown id does nothing.</summary>
    public async Task PauseAsync(string id)
    {
        Task? run = null;
        Job? job;
        lock (sync)
        {
            job = jobs.Find(x => x.Id == id);
            if (job is null) return;
            if (job.State == ResourceDownloadState.Active) { job.Stop = StopReason.Pause; job.Cancellation?.Cancel(); run = job.Run; }
            else if (job.State == ResourceDownloadState.Pending) job.State = ResourceDownloadState.Paused;
            else return;
        }
        if (run is not null) await run;
        else await RecordAsync(job, false, CancellationToken.None);
    }

    /// <summary>Drops one record from the shared history, with its task and part file (a finished file stays).</summary>
    public async Task RemoveHistoryAsync(string id)
    {
        await PauseAsync(id);
        lock (sync)
        {
            if (jobs.Find(x => x.Id == id) is { } job) { jobs.Remove(job); DeletePart(job); }
        }
        await WriteAsync(() => history.RemoveAsync(id));
        Publish(true);
    }

    /// <summary>
    /// Clears the whole shared history. Queued and running tasks stay (their records are written again); paused and
    /// failed ones are forgotten, with their part files.
    /// </summary>
    public async Task ClearHistoryAsync()
    {
        List<Job> kept;
        lock (sync)
        {
            foreach (var job in jobs.Where(x => x.State is ResourceDownloadState.Paused or ResourceDownloadState.Failed).ToArray())
            {
                jobs.Remove(job);
                DeletePart(job);
            }
            kept = [.. jobs];
        }
        await WriteAsync(async () =>
        {
            await history.ClearAsync();
            foreach (var job in kept) await history.UpsertAsync(Entry(job));
        });
        Publish(true);
    }

    /// <summary>
    /// The first half of quitting: refuses new work, stops the running task and keeps every unfinished task so the
    /// next start resumes it. Throws when the tasks could not be kept.
    /// </summary>
    public async Task StopAsync()
    {
        Task? run = null;
        lock (sync)
        {
            admitting = false;
            if (running is { } job) { job.Stop = StopReason.Quit; job.Cancellation?.Cancel(); run = job.Run; }
        }
        if (run is not null) await run;
        await WriteAsync(SaveTasksAsync);
    }

    /// <summary>Undoes <see cref="StopAsync"/>: new work is taken again and the stopped task carries on.</summary>
    public Task ResumeAdmissionAsync()
    {
        lock (sync) admitting = true;
        Publish(false);
        Pump();
        return Task.CompletedTask;
    }

    /// <summary>
    /// At start: takes up the tasks kept by the last run; those that were queued or running carry on, paused and
    /// failed ones wait to be continued. Throws when the kept tasks cannot be read.
    /// </summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        var data = await store.ReadAsync(Name, ct);
        var saved = data is null ? [] : JsonSerializer.Deserialize<List<SavedTask>>(data, ApiJson.Options) ?? throw new InvalidDataException("Download queue is damaged.");
        lock (sync)
        {
            foreach (var task in saved)
            {
                if (task is not { Id.Length: > 0, Url: { } url, Kind: not null, Path.Length: > 0 } || !BrowserAddress.IsAllowed(url))
                    throw new InvalidDataException("Download queue is damaged.");
                if (jobs.Any(x => x.Id == task.Id)) continue;
                jobs.Add(new Job
                {
                    Id = task.Id, Url = url, Kind = task.Kind, Path = task.Path, Validator = task.Validator,
                    State = task.Paused ? ResourceDownloadState.Paused : ResourceDownloadState.Pending,
                    Received = File.Exists(task.Path + ".part") ? new FileInfo(task.Path + ".part").Length : 0,
                });
            }
        }
        Publish(true);
        Pump();
    }

    /// <summary>Starts the first queued task when none is running and work is admitted.</summary>
    private void Pump()
    {
        lock (sync)
        {
            if (!admitting || running is not null || jobs.Find(x => x.State == ResourceDownloadState.Pending) is not { } job) return;
            running = job;
            job.State = ResourceDownloadState.Active;
            job.Stop = StopReason.None;
            job.Cancellation = new CancellationTokenSource();
            job.Run = Task.Run(() => RunAsync(job));
        }
    }

    private async Task RunAsync(Job job)
    {
        var token = job.Cancellation!.Token;
        var finished = false;
        try
        {
            Publish(false);
            await DownloadAsync(job, token);
            finished = true;
        }
        catch (Exception) { }
        lock (sync)
        {
            running = null;
            job.Cancellation.Dispose();
            job.Cancellation = null;
            job.State = finished ? ResourceDownloadState.Active
                : job.Stop == StopReason.Quit ? ResourceDownloadState.Pending
                : job.Stop == StopReason.Pause ? ResourceDownloadState.Paused : ResourceDownloadState.Failed;
            if (finished) jobs.Remove(job);
        }
        try { await RecordAsync(job, finished, CancellationToken.None, finished ? "completed" : null); }
        catch (Exception) { }
        Pump();
    }

    private async Task DownloadAsync(Job job, CancellationToken token)
    {
        var part = job.Path + ".part";
        long offset = job.Validator is not null && File.Exists(part) ? new FileInfo(part).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, job.Url);
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
            request.Headers.IfRange = job.Validator!.StartsWith('"')
                ? new RangeConditionHeaderValue(new EntityTagHeaderValue(job.Validator))
                : new RangeConditionHeaderValue(DateTimeOffset.Parse(job.Validator, System.Globalization.CultureInfo.InvariantCulture));
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The part file does not fit the file on the server any more: the next try starts over.
            lock (sync) job.Validator = null;
            DeletePart(job);
        }
        response.EnsureSuccessStatusCode();
        var resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange is { From: { } from } && from == offset;
        if (!resumed) offset = 0;
        var etag = response.Headers.ETag is { IsWeak: false } tag ? tag.Tag : null;
        var ranges = response.StatusCode == HttpStatusCode.PartialContent || response.Headers.AcceptRanges.Contains("bytes");
        lock (sync)
        {
            // Only a server that takes ranges and names the version it sent can be resumed later.
            job.Validator = !ranges ? null : etag ?? response.Content.Headers.LastModified?.ToString("R");
            job.Received = offset;
            job.Total = resumed ? response.Content.Headers.ContentRange!.Length : response.Content.Headers.ContentLength;
        }
        await WriteAsync(SaveTasksAsync);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(job.Path))!);
        await using (var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        await using (var body = await response.Content.ReadAsStreamAsync(token))
        {
            var buffer = new byte[81920];
            var shown = DateTimeOffset.UtcNow;
            int read;
            while ((read = await body.ReadAsync(buffer, token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token);
                lock (sync) job.Received += read;
                if (DateTimeOffset.UtcNow - shown >= ProgressInterval) { shown = DateTimeOffset.UtcNow; Publish(false); }
            }
        }
        lock (sync)
            if (job.Total is { } total && job.Received != total) throw new IOException("The download ended early.");
        File.Move(part, job.Path, true);
    }

    /// <summary>Writes the task's history entry (and with <paramref name="tasks"/> the kept tasks), then tells the view.</summary>
    private async Task RecordAsync(Job job, bool tasks, CancellationToken ct, string? state = null)
    {
        DownloadHistoryEntry entry;
        lock (sync) entry = Entry(job, state);
        await WriteAsync(async () =>
        {
            await history.UpsertAsync(entry, ct);
            await SaveTasksAsync();
        });
        Publish(true);
    }

    private Task SaveTasksAsync()
    {
        List<SavedTask> saved;
        lock (sync) saved = [.. jobs.Select(x => new SavedTask(x.Id, x.Url, x.Kind, x.Path, x.Validator, x.State is ResourceDownloadState.Paused or ResourceDownloadState.Failed))];
        return store.WriteAsync(Name, JsonSerializer.SerializeToUtf8Bytes(saved, ApiJson.Options));
    }

    /// <summary>History and kept-task writes, one after another.</summary>
    private async Task WriteAsync(Func<Task> write)
    {
        await writes.WaitAsync();
        try { await write(); }
        finally { writes.Release(); }
    }

    private void Publish(bool historyChanged)
    {
        ResourceQueueSnapshot snapshot;
        lock (sync)
        {
            sequence++;
            if (historyChanged) revision++;
            snapshot = new ResourceQueueSnapshot(sequence, revision, [.. jobs.Select(x => x.Snapshot())]);
        }
        Changed?.Invoke(snapshot);
    }

    private static DownloadHistoryEntry Entry(Job job, string? state = null) => new(
        job.Id, System.IO.Path.GetFileName(job.Path),
        state ?? (job.State is ResourceDownloadState.Pending or ResourceDownloadState.Active ? "active" : "interrupted"),
        DateTimeOffset.UtcNow, DownloadHistoryStore.IsLocalFilePath(job.Path) ? job.Path : null,
        DownloadHistoryStore.RetryUrl(job.Url.AbsoluteUri), job.Kind);

    private static void DeletePart(Job job)
    {
        try { File.Delete(job.Path + ".part"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private enum StopReason { None, Pause, Quit }

    private sealed class Job
    {
        public required string Id;
        public required Uri Url;
        public required string Kind;
        public required string Path;
        public string? Validator;
        public ResourceDownloadState State;
        public long Received;
        public long? Total;
        public StopReason Stop;
        public CancellationTokenSource? Cancellation;
        public Task? Run;

        public ResourceDownloadSnapshot Snapshot() => new(Entry(this), State, Received, Total);
    }

    private sealed record SavedTask(string Id, Uri Url, string Kind, string Path, string? Validator, bool Paused);
}
