/*
 * The notice area both pages share. Announce hands a sentence to screen readers; clearing it first
 * makes the same sentence twice in a row be spoken twice. ShowTransient shows a short message,
 * announces it, and clears it after a few seconds by the given time provider, unless a newer message
 * has replaced it. Dispose abandons the pending clear.
 */
using Tidy.Presentation.Mvvm;

namespace Tidy.Presentation.ViewModels;

/// <summary>The ephemeral notice area every page shows, and what is said to screen readers.</summary>
public sealed class Feedback : ObservableObject, IDisposable
{
    private static readonly TimeSpan TransientDuration = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    private CancellationTokenSource? _expiry;
    private string? _announcement;
    private string? _transientText;
    private bool _isTransientError;

    public Feedback(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
    }

    /// <summary>The latest sentence for screen readers.</summary>
    public string? Announcement
    {
        get => _announcement;
        private set => SetProperty(ref _announcement, value);
    }

    /// <summary>The short message on show, or null once it has expired.</summary>
    public string? TransientText
    {
        get => _transientText;
        private set => SetProperty(ref _transientText, value);
    }

    public bool IsTransientError
    {
        get => _isTransientError;
        private set => SetProperty(ref _isTransientError, value);
    }

    public void Announce(string text)
    {
        Announcement = null;
        Announcement = text;
    }

    public void ShowTransient(string text, bool isError)
    {
        // A newer message replaces the older one and restarts the clock.
        _expiry?.Cancel();
        _expiry?.Dispose();
        var expiry = new CancellationTokenSource();
        _expiry = expiry;

        IsTransientError = isError;
        TransientText = text;
        Announce(text);
        _ = ExpireAsync(expiry.Token);
    }

    private async Task ExpireAsync(CancellationToken token)
    {
        try
        {
            // Resuming on the captured context clears the message on the thread that showed it.
            await Task.Delay(TransientDuration, _time, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        TransientText = null;
        IsTransientError = false;
    }

    public void Dispose()
    {
        _expiry?.Cancel();
        _expiry?.Dispose();
        _expiry = null;
    }
}
