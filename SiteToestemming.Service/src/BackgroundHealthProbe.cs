/*
 * Runs a slow health check in the background and caches its result for 15 seconds per store
 * revision. Callers never wait: they get the cached item or a pending message. A generation
 * counter discards results that finish after an Invalidate or a revision change. The _running flag
 * keeps at most one check in flight.
 */
using SiteToestemming.Core;

namespace SiteToestemming.Service;

internal sealed class BackgroundHealthProbe
{
    private readonly string _id, _pendingMessage;
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private long _generation;
    private long _revision = -1;
    private bool _running;
    private HealthItem? _cached;
    private DateTimeOffset _checked;

    public BackgroundHealthProbe(string id, string pendingMessage, TimeProvider? clock = null)
    {
        _id = id;
        _pendingMessage = pendingMessage;
        _clock = clock ?? TimeProvider.System;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            _generation++;
            _cached = null;
        }
    }

    public HealthItem Get(long revision, Func<HealthItem> check)
    {
        lock (_gate)
        {
            if (_revision != revision)
            {
                _revision = revision;
                _generation++;
                _cached = null;
            }
            // Once the cache is older than 15 seconds it is not returned; the caller gets the
            // pending message while a fresh check runs.
            if (_cached is not null && _clock.GetUtcNow() - _checked < TimeSpan.FromSeconds(15)) return _cached;
            if (!_running)
            {
                _running = true;
                var generation = _generation;
                Task.Run(() =>
                {
                    HealthItem result;
                    try { result = ControlPipeWorker.RunAsServer(check); }
                    catch (Exception)
                    {
                        result = new(_id, false, "De Windows-controle is niet bevestigd. Kies Controleren en herstellen.");
                    }
                    lock (_gate)
                    {
                        // A result is stored only if no Invalidate or revision change happened
                        // meanwhile. _running is cleared either way, so the next Get starts a new
                        // check.
                        if (generation == _generation)
                        {
                            _cached = result;
                            _checked = _clock.GetUtcNow();
                        }
                        _running = false;
                    }
                });
            }
            return new(_id, false, _pendingMessage);
        }
    }
}
