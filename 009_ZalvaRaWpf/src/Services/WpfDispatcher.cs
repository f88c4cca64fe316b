/*
 * Adapts a WPF Dispatcher to the presentation layer's dispatcher interface: Post queues the action
 * with BeginInvoke and returns at once, so the action runs later on the dispatcher's thread.
 */
using System.Windows.Threading;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Wpf.Services;

/// <summary>Posts work to the dispatcher of the interface thread.</summary>
public sealed class WpfDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfDispatcher(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _dispatcher.BeginInvoke(action);
    }
}
