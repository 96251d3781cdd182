using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Paces callers with Xero's per-tenant limits (five concurrent calls, then a
/// paused window), driven by the very responses that report those limits.
/// </summary>
/// <remarks>
/// <para>
/// Xero caps a tenant at 60 calls/minute and 5 concurrent calls; the app minute
/// cap is higher, so the live constraint is the tenant one. A transport that
/// <i>trips</i> over either limit answers 429 plus <c>Retry-After</c>:
/// this class is what honours that signal, refusing new
/// work until the window has passed rather than piling retries on a tenant
/// already known to be over quota. Waiting in line is not the feature — the
/// refusal is, because it protects the host's other work as well as Xero's.
/// </para>
/// <para>
/// The gate lives in memory and belongs to one configuration: a process that
/// restarts simply re-learns the quota from its next rejected call.
/// </para>
/// </remarks>
public sealed class XeroRateGate : IDisposable
{
    /// <summary>
    /// Xero's tenant concurrency limit. Five callers in
    /// flight at once; the sixth waits here rather than earning a 429.
    /// </summary>
    public const int MaxConcurrentCalls = 5;

    /// <summary>
    /// How long to sit out when a rejection carries no usable
    /// <c>Retry-After</c>, or when no headroom is left. Sixty seconds is Xero's
    /// own minute window, so it is the longest stretch the tenant could still
    /// be at quota for.
    /// </summary>
    public static readonly TimeSpan DefaultPause = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Initial and maximum count are both five, so one Release too many throws instead of letting a
    /// sixth caller in.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(MaxConcurrentCalls, MaxConcurrentCalls);
    private readonly object _gate = new();
    /// <summary>
    /// MinValue means no pause: every real clock reading is later, so nothing is refused until a
    /// pause is first observed.
    /// </summary>
    private DateTimeOffset _pausedUntil = DateTimeOffset.MinValue;

    /// <summary>Creates a gate that reads time from <paramref name="timeProvider"/>.</summary>
    public XeroRateGate(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Waits for a free slot and returns the token to release it with.
    /// </summary>
    /// <remarks>
    /// Throws while a pause is in force rather than queueing behind it, so the
    /// caller fails at once instead of holding a thread until Xero is ready
    /// for it.
    /// </remarks>
    public async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        // Checked before queueing so a caller refused anyway does not take a place in line for a
        // slot.
        ThrowIfPaused();
        await _slots.WaitAsync(ct);
        try
        {
            // The pause may have begun while this caller was queued for a slot.
            ThrowIfPaused();
        }
        catch
        {
            // This caller took a slot but gets no token to free it with, so it must be returned
            // here.
            _slots.Release();
            throw;
        }

        return new Slot(_slots);
    }

    /// <summary>
    /// Reads a finished call's headers and paces the gate accordingly.
    /// </summary>
    /// <remarks>
    /// A 429 pauses for exactly the quoted window (falling back to
    /// <see cref="DefaultPause"/> when none is quoted); a headroom of zero
    /// pauses for <see cref="DefaultPause"/> so the next caller does not spend
    /// Xero's minute budget on a certain rejection. A pause only ever moves the
    /// resume point later, so an out-of-order response cannot shorten a window
    /// already known.
    /// </remarks>
    public void Observe(VendorResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // For example, a 429 quoting 30s pauses 30s, a 429 quoting nothing pauses 60s, and a
        // success reporting zero remaining pauses 60s. Anything else leaves the gate as it is.
        TimeSpan? pause = response.Status == 429
            ? response.RetryAfter ?? DefaultPause
            : response.MinLimitRemaining == 0
                ? DefaultPause
                : null;

        if (pause is not { } window)
        {
            return;
        }

        DateTimeOffset resumeAt = _timeProvider.GetUtcNow().Add(window);
        // For example, with a pause already until 10:01:00, a 30s window observed at 10:00:10 ends
        // at 10:00:40, so it is ignored.
        lock (_gate)
        {
            if (resumeAt > _pausedUntil)
            {
                _pausedUntil = resumeAt;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose() => _slots.Dispose();

    private void ThrowIfPaused()
    {
        DateTimeOffset pausedUntil;
        // DateTimeOffset is wider than one atomic write, so it is read under the same lock Observe
        // writes it under.
        lock (_gate)
        {
            pausedUntil = _pausedUntil;
        }

        // Paused until 12:00:45 and checked at 12:00:30 gives 15s. That is passed on so the caller
        // knows when to try again.
        TimeSpan remaining = pausedUntil - _timeProvider.GetUtcNow();
        if (remaining > TimeSpan.Zero)
        {
            throw new XeroApiException(XeroFault.RateLimited, retryAfter: remaining);
        }
    }

    /// <summary>Frees the slot exactly once however many times it is disposed.</summary>
    private sealed class Slot(SemaphoreSlim owner) : IDisposable
    {
        private int _freed;

        public void Dispose()
        {
            // Only the first Dispose sees 0 here, so the semaphore is released once per slot.
            if (Interlocked.Exchange(ref _freed, 1) == 0)
            {
                owner.Release();
            }
        }
    }
}
