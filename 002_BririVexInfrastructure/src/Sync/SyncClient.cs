/*
 * When a server URL is configured, a hosted loop repeatedly syncs the local database with the
 * central server and keeps a SyncStatus for callers. Each cycle first pushes unsent change-log
 * rows in pages and marks them sent. It then pulls server changes from the stored server sequence
 * and applies them through SyncEngine. A semaphore lets only one cycle run at a time, whether it
 * is started by the loop or by a direct SyncNowAsync call. Network, cancellation, database, JSON and
 * invalid-operation failures are recorded in the status instead of stopping the loop.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BririVex.Domain.Sync;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Sync;

public sealed class SyncOptions
{
    public string? ServerUrl { get; set; }          // null/empty = pure local mode
    public string? NodeKey { get; set; }
    /// <summary>
    /// ExecuteAsync raises the interval to at least 3 seconds, and BatchSize serves as both the
    /// push page size and the pull max.
    /// </summary>
    public int IntervalSeconds { get; set; } = 15;
    public int BatchSize { get; set; } = 500;
}

/// <summary>
/// PendingUploads counts the change-log rows that still have no ServerSeq when a successful cycle
/// ends.
/// </summary>
public sealed record SyncStatus(bool Online, DateTime? LastSuccessUtc, int PendingUploads, string? LastError);

/// <summary>
/// Satellite side of the sync: every interval push the local change-log tail,
/// then pull the server tail. All offline, all additive, last-version-wins.
/// </summary>
public sealed class SyncClient : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly SyncOptions _opt;
    private readonly NodeIdentity _node;
    private readonly ILogger<SyncClient> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The headers a counter sends its node id and key in.</summary>
    public const string HeaderNode = "X-Node-Id", HeaderKey = "X-Node-Key";

    public SyncStatus Status { get; private set; } = new(false, null, 0, null);

    public SyncClient(IServiceScopeFactory scopes, IHttpClientFactory http,
        IOptions<SyncOptions> opt, NodeIdentity node, ILogger<SyncClient> log)
    {
        _scopes = scopes;
        _http = http;
        _opt = opt.Value;
        _node = node;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        if (string.IsNullOrWhiteSpace(_opt.ServerUrl))
            return; // satellite mode not configured → nothing to do

        while (!stop.IsCancellationRequested)
        {
            await SyncNowAsync(stop);
            // ContinueWith absorbs the delay's cancellation, so stopping ends the loop at the next
            // while check instead of throwing.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(3, _opt.IntervalSeconds)), stop)
                .ContinueWith(_ => { });
        }
    }

    public async Task<SyncStatus> SyncNowAsync(CancellationToken ct)
    {
        // A zero timeout means an overlapping caller never queues; it gets the last status back at
        // once.
        if (!await _gate.WaitAsync(0, ct))
            return Status; // a cycle is already running

        try
        {
            // A fresh scope per cycle gives a new DbContext and SyncEngine, so tracked state never
            // carries over between cycles.
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
            var engine = scope.ServiceProvider.GetRequiredService<SyncEngine>();

            var client = _http.CreateClient("sync");
            client.BaseAddress = new Uri(_opt.ServerUrl!.TrimEnd('/') + "/");
            // Removing first leaves exactly one value for each header.
            client.DefaultRequestHeaders.Remove(HeaderNode);
            client.DefaultRequestHeaders.Remove(HeaderKey);
            client.DefaultRequestHeaders.Add(HeaderNode, _node.NodeId.ToString());
            client.DefaultRequestHeaders.Add(HeaderKey, _opt.NodeKey ?? "");

            // ---- PUSH ---- whole unsent tail, batch-at-a-time.
            // Batch membership = whole group: expand each page so a boundary
            // inside a save group completes on the next pass before deciding.
            while (true)
            {
                var pending = await db.ChangeLog
                    .Where(e => e.ServerSeq == null)
                    .OrderBy(e => e.Id)
                    .Take(_opt.BatchSize)
                    .ToListAsync(ct);
                if (pending.Count == 0) break;

                // A full page may end partway through a save batch. With BatchSize 500, if row 500
                // belongs to a batch that continues to row 503, rows 501 to 503 are appended so
                // the batch is pushed whole.
                if (pending.Count == _opt.BatchSize)
                {
                    var lastBatch = pending[^1].BatchId;
                    var lastId = pending[^1].Id;
                    pending.AddRange(await db.ChangeLog
                        .Where(e => e.ServerSeq == null && e.Id > lastId && e.BatchId == lastBatch)
                        .OrderBy(e => e.Id)
                        .ToListAsync(ct));
                }

                var push = new PushRequest(_node.NodeId, [.. pending.Select(SyncEngine.ToDto)]);
                var resp = await client.PostAsJsonAsync("api/sync/push", push, ct);
                // A non-success status throws, so nothing is marked sent and the same rows are
                // retried in the next cycle.
                resp.EnsureSuccessStatusCode();

                // Server accepted the whole batch → mark sent so the queue
                // can never grow unbounded (ServerSeq is server-authoritative).
                foreach (var e in pending)
                    e.ServerSeq = 0;
                // Setting ServerSeq to 0 drops these rows out of the null filter, so the next
                // query returns the following page.
                await db.SaveChangesAsync(ct);
            }

            // ---- PULL ---- paged until caught up.
            var state = await db.SyncStates.FirstOrDefaultAsync(s => s.NodeId == _node.NodeId, ct)
                ?? db.SyncStates.Add(new SyncState { NodeId = _node.NodeId }).Entity;

            while (true)
            {
                var page = await client.GetFromJsonAsync<PullResult>(
                    $"api/sync/pull?since={state.LastPulledServerSeq}&max={_opt.BatchSize}", ct)
                    ?? new PullResult([], state.LastPulledServerSeq, false);

                if (page.Changes.Count > 0)
                    await engine.ApplyAsync(db, page.Changes, false, ct);

                // The cursor is saved together with the applied changes, so a failure before this
                // save pulls the same page again.
                state.LastPulledServerSeq = page.LastSeq;
                state.LastPullUtc = DateTime.UtcNow;
                state.LastError = null;
                await db.SaveChangesAsync(ct);

                if (!page.HasMore) break;
            }

            var pendingCount = await db.ChangeLog.CountAsync(e => e.ServerSeq == null, ct);
            Status = new SyncStatus(true, DateTime.UtcNow, pendingCount, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
            or DbUpdateException or System.Data.Common.DbException or System.Text.Json.JsonException)
        {
            _log.LogInformation("Sync deferred: {Message}", ex.Message);
            // The with expression keeps LastSuccessUtc and PendingUploads from the last successful
            // cycle.
            Status = Status with { Online = false, LastError = ex.Message };
        }
        finally
        {
            _gate.Release();
        }

        return Status;
    }
}
