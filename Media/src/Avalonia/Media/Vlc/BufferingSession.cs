/*
 * Tracks one buffering episode and only shows progress when buffering takes longer than half a
 * second. AddProgress records every value, and a 50 ms timer waits until the session is at least
 * 0.5 s old, not completed and not at 100. Then it switches to long-buffering mode, replays the
 * recorded values in order and lets later values go straight to the update callback. Complete
 * stops that timer. It resets at once for short sessions; otherwise it reports 100 and resets one
 * second later. All shared state is guarded by _syncRoot.
 */
using SharpGen.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Unicode;
using System.Threading;

namespace Avalonia.Media.Vlc;

internal class BufferingSession : IDisposable
{
    private readonly Timer _thresholdTimer;
    private Timer? _completionTimer;
    private readonly DateTime _sessionStart;
    private bool _isLongBuffering = false;
    private bool _isCompleted;
    private readonly Action<double> _updateCallback;
    private readonly Action _resetCallback;
    private readonly List<double> _progressUpdates = new List<double>();
    private readonly object _syncRoot = new object();

    public BufferingSession(Action<double> updateCallback, Action resetCallback)
    {
        _updateCallback = updateCallback;
        _resetCallback = resetCallback;
        _sessionStart = DateTime.UtcNow;
        _thresholdTimer = new Timer(_ =>
        {
            lock (_syncRoot)
            {
                // LastOrDefault yields 0 when the list is empty, so having no updates still counts
                // as unfinished.
                // A tick queued behind Complete finds the session completed and replays nothing.
                if (_isCompleted || _isLongBuffering || (_progressUpdates.LastOrDefault() >= 100)) return;
                // Under 0.5 s, short bursts that finish quickly never reach the UI.
                if ((DateTime.UtcNow - _sessionStart).TotalSeconds < 0.5) return;
                _isLongBuffering = true;
                foreach (var progress in _progressUpdates)
                {
                    _updateCallback(progress);
                }
            }
        }, null, 50, 50);
    }

    public void AddProgress(double progress)
    {
        lock (_syncRoot)
        {
            _progressUpdates.Add(progress);
            // Before the switch, values are only stored so the timer can replay them.
            if (_isLongBuffering)
            {
                _updateCallback(progress);
            }
        }
    }

    public void Complete()
    {
        lock (_syncRoot)
        {
            var total = (DateTime.UtcNow - _sessionStart).TotalSeconds;
            _isCompleted = true;
            _thresholdTimer.Dispose();
            // For example, a session completed after 0.3 s never reported anything, so it resets
            // without flashing 100.
            if (total < 0.5)
            {
                _resetCallback();
                return;
            }
            _updateCallback(100);

            // This one-shot timer keeps the 100 visible for one second, then resets and disposes
            // itself.
            _completionTimer = new Timer(_ =>
            {
                _resetCallback();
                _completionTimer?.Dispose();
            }, null, 1000, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        _thresholdTimer.Dispose();
        _completionTimer?.Dispose();
    }
}
