using System.Windows.Threading;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;

namespace BrivaTia.Shell;

/// <summary>
/// "Keep the PC awake": while on, Windows is told not to sleep because someone
/// is working with it — sending, or receiving. It watches the model, so the two cannot drift apart.
///
/// A transfer does not keep the screen on and a momentary gap between two of it must not release
/// the request, so turning it off waits a moment. That waiting is a delayed second step, which is why
/// this is a dispatcher timer and not a clock read on some other event.
/// </summary>
public sealed class Awake : IDisposable {
    /// <summary>How long of "everything is idle" has to last before the request is given back.</summary>
    public static readonly TimeSpan ReleaseAfter = TimeSpan.FromSeconds(3);

    private readonly BeamModel _model;
    private readonly DispatcherTimer _timer;
    private readonly PowerRequest _request = new();
    private DateTime? _falseSince;
    internal Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public Awake(BeamModel model) {
        _model = model;
        _timer = new DispatcherTimer(DispatcherPriority.Normal) {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _timer.Tick += (_, _) => Update();
        model.Changed += Update;
        model.TransferChanged += OnTransfer;
        Preferences.Shared.PropertyChanged += OnPreference;
        Update();
    }

    internal bool Held => _request.Held;

    private void OnTransfer(TransferInfo _) => Update();
    private void OnPreference(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(Preferences.KeepAwake)) Update();
    }

    internal void Update() {
        // Turning the preference off releases at once, without the idle delay.
        if (!Preferences.Shared.KeepAwake) {
            Release();
            return;
        }
        if (_model.MovingBytes) {
            // Any movement resets the idle gap, so a short pause between two transfers does not
            // release the request.
            _falseSince = null;
            _timer.Stop();
            _request.Update(true);
            return;
        }
        // Nothing is held, so there is nothing to release and no timer is needed.
        if (!_request.Held) return;
        // Marks the start of the idle gap once; later ticks measure from this moment.
        _falseSince ??= Now();
        // With 500 ms ticks and a 3 s threshold, the request is released about 3 to 3.5 s after
        // bytes stop moving.
        if (Now() - _falseSince.Value >= ReleaseAfter) Release();
        else if (!_timer.IsEnabled) _timer.Start();
    }

    private void Release() {
        _falseSince = null;
        _timer.Stop();
        _request.Update(false);
    }

    public void Dispose() {
        _model.Changed -= Update;
        _model.TransferChanged -= OnTransfer;
        Preferences.Shared.PropertyChanged -= OnPreference;
        _timer.Stop();
        _request.Dispose();
    }
}
