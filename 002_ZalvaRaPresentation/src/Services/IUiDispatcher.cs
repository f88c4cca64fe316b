namespace ZalvaRa.Presentation.Services;

/// <summary>Dispatching work to the UI thread from any context, including the tray.</summary>
public interface IUiDispatcher
{
    /// <summary>Runs the action on the thread of the graphical surface.</summary>
    void Post(Action action);
}
