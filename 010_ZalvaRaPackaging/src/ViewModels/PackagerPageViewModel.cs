using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// A page of the Packager: its title, whether it needs a signed-in session, what it last did
/// (<see cref="Status"/>) and what went wrong (<see cref="Error"/>), with a retry where one makes
/// sense. The shell calls <see cref="OnEnter"/>, <see cref="OnLeave"/> and
/// <see cref="OnTenantChanged"/>.
/// </summary>
public abstract partial class PackagerPageViewModel : ObservableObject
{
    private Func<CancellationToken, Task>? _retry;

    protected PackagerPageViewModel(PackagerSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Session = session;
    }

    public PackagerSession Session { get; }

    public PackagerEnvironment Environment => Session.Environment;

    /// <summary>The language of the page's texts; null follows the current UI culture.</summary>
    public CultureInfo? Culture => Environment.Culture;

    public abstract string Title { get; }

    /// <summary>Whether the page is offered only once signed in.</summary>
    public virtual bool RequiresSession => true;

    /// <summary>Whether the page is offered at all to this configuration.</summary>
    public virtual bool IsAvailable => true;

    [ObservableProperty]
    public partial string Status { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; set; }

    /// <summary>The code of the answer or the step behind <see cref="Error"/>, for support.</summary>
    public string? ErrorCode { get; private set; }

    public bool HasError => !string.IsNullOrEmpty(Error);

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    public partial bool CanRetry { get; private set; }

    public virtual void OnEnter()
    {
    }

    public virtual void OnLeave()
    {
    }

    public virtual void OnTenantChanged()
    {
    }

    /// <summary>Shows an error and the code behind it, offering <paramref name="retry"/> when given.</summary>
    public void ShowMessage(string text, string? code, Func<CancellationToken, Task>? retry = null)
    {
        Error = text;
        ErrorCode = code;
        _retry = retry;
        CanRetry = retry is not null;
    }

    /// <summary>Shows a refusal told by another page, such as the sign-in sending back to enrolment.</summary>
    public void ShowRefusal(string message, string code) => ShowMessage(message, code);

    /// <summary>Shows what a failed answer means to the operator.</summary>
    public void ShowApiError<T>(ApiAnswer<T> answer, Func<CancellationToken, Task>? retry = null)
        => ShowMessage(ApiErrorText.Describe(answer, Culture!, Environment.ProductName), answer.Code, retry);

    /// <summary>As <see cref="ShowApiError"/>, in the administration API's own words where it has them.</summary>
    public void ShowAdministrationError<T>(ApiAnswer<T> answer, Func<CancellationToken, Task>? retry = null)
        => ShowMessage(ApiErrorText.DescribeAdministration(answer, Culture!, Environment.ProductName), answer.Code, retry);

    protected string Text(string key, params object?[] arguments) => PackagerText.Format(key, Culture, arguments);

    /// <summary>Whether the list under <paramref name="key"/> is shown as cards.</summary>
    protected bool LoadCardView(string key) => Environment.Settings.Load().CardViews.Contains(key, StringComparer.Ordinal);

    /// <summary>Keeps the choice of cards or table for the list under <paramref name="key"/>.</summary>
    protected void SaveCardView(string key, bool isCardView)
    {
        var settings = Environment.Settings.Load();
        settings.CardViews.Remove(key);
        if (isCardView)
        {
            settings.CardViews.Add(key);
        }

        Environment.Settings.Save(settings);
    }

    partial void OnErrorChanged(string? value)
    {
        // Clearing the error drops what came with it.
        if (value is null)
        {
            ErrorCode = null;
            _retry = null;
            CanRetry = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync(CancellationToken cancellationToken)
    {
        var retry = _retry;
        Error = null;
        return retry?.Invoke(cancellationToken) ?? Task.CompletedTask;
    }
}
