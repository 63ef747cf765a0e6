using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrivaTia.ViewModels;

namespace BrivaTia.Views;

// A full-window page whose body is produced by a builder over the view model.
// Built once and kept alive; the content is rebuilt only when the model's
// relevant properties change while the page is attached.
internal sealed class LivePage : ContentControl
{
    private readonly MainViewModel _model;
    private readonly Func<LivePage, Control> _build;
    private bool _pending;

    public LivePage(MainViewModel model, Func<LivePage, Control> build)
    {
        _model = model;
        _build = build;
        // Keeps the page itself out of focus, so any focus found on rebuild sits inside its
        // content.
        Focusable = false;
        Content = build(this);

        // Subscribed only while attached, so a detached page never rebuilds and the model's event
        // holds no delegate to it.
        AttachedToVisualTree += (_, _) => _model.PropertyChanged += OnModelChanged;
        DetachedFromVisualTree += (_, _) => _model.PropertyChanged -= OnModelChanged;
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Settings) or nameof(MainViewModel.Core)
            or nameof(MainViewModel.PortMappingSupported) or nameof(MainViewModel.PortMapping))
        {
            Rebuild();
        }
    }

    // Rebuild from the model without losing keyboard focus. Coalesced, so a
    // flurry of notifications costs one rebuild.
    public void Rebuild()
    {
        if (_pending)
        {
            return;
        }

        _pending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before building, so notifications raised during the build schedule another
            // rebuild.
            _pending = false;
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
            // Focus outside this page is left alone; only focus inside it is carried over.
            var focusId = focused is not null && this.IsVisualAncestorOf(focused)
                ? FocusId(focused)
                : null;

            // Replacing the content discards the old controls, including the one that held focus.
            Content = _build(this);
            if (focusId is null)
            {
                return;
            }

            // Restore keyboard focus only once the new tree has been measured.
            Dispatcher.UIThread.Post(
                () => this.GetVisualDescendants().OfType<Control>()
                    .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == focusId && c.Focusable)
                    ?.Focus(),
                DispatcherPriority.Loaded);
        }, DispatcherPriority.Background);
    }

    // The control's own identifier, or the nearest enclosing one. A row's buttons
    // carry the row's id on an ancestor, so their own ids cannot be matched.
    private string? FocusId(Control control)
    {
        // Walks up to, but not including, this page; the first non-empty automation id wins. A
        // restore then focuses the first focusable control carrying that id.
        for (Avalonia.Visual? node = control; node is not null && node != this; node = node.GetVisualParent())
        {
            if (node is Control c)
            {
                var id = AutomationProperties.GetAutomationId(c);
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }
        }

        return null;
    }
}
