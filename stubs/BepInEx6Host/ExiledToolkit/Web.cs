// Stand-in for the toolkit plug-in's ExiledToolkit.Web: messages from the settings page's
// console, in-game notices (toasts) and settings that are pushed live. Not the real toolkit.
using System.Collections.Concurrent;
using BepInEx.Configuration;

namespace ExiledToolkit.Web;

/// <summary>Collects the page's console messages that start with one prefix.</summary>
public sealed class PageInbox
{
    private static readonly List<PageInbox> Open = [];
    private readonly ConcurrentQueue<string> _messages = new();
    private readonly string _prefix;

    private PageInbox(string prefix) => _prefix = prefix;

    public static PageInbox Listen(string prefix)
    {
        var inbox = new PageInbox(prefix);
        lock (Open) Open.Add(inbox);
        return inbox;
    }

    /// <summary>The page wrote <paramref name="message"/> to its console; each inbox whose prefix it has gets it.</summary>
    public static void Post(string message)
    {
        lock (Open)
            foreach (var inbox in Open)
                if (message.StartsWith(inbox._prefix, StringComparison.Ordinal)) inbox._messages.Enqueue(message);
    }

    /// <summary>The oldest message not yet taken, if any.</summary>
    public bool TryTake(out string message) => _messages.TryDequeue(out message!);
}

public enum ToastKind { Info, Success, Warning, Error }

public sealed record ToastRequest(string Source, string Title)
{
    public string? Body { get; init; }
    public ToastKind Kind { get; init; }
}

/// <summary>A shown notice's id; none when nothing was shown.</summary>
public readonly record struct ToastId(long Value)
{
    public bool IsNone => Value == 0;
}

public static class Toasts
{
    private static readonly List<ToastRequest> Queue = [];

    /// <summary>Every notice shown so far, oldest first.</summary>
    public static IReadOnlyList<ToastRequest> Shown
    {
        get { lock (Queue) return [.. Queue]; }
    }

    /// <summary>Shows a notice; one without a title is not shown.</summary>
    public static ToastId Show(ToastRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Title)) return default;
        lock (Queue)
        {
            Queue.Add(request);
            return new ToastId(Queue.Count);
        }
    }
}

public static class LiveSettings
{
    /// <summary>Hands the entry's value to <paramref name="apply"/> now and after each change.</summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
    {
        apply(entry.Value);
        entry.SettingChanged += (_, _) => apply(entry.Value);
    }
}

/// <summary>Runs scripts in the settings page; this stand-in keeps each one in order instead.</summary>
public static class PageScripts
{
    private static readonly List<string> Scripts = [];

    /// <summary>Every script run so far, oldest first.</summary>
    public static IReadOnlyList<string> Ran
    {
        get { lock (Scripts) return [.. Scripts]; }
    }

    /// <summary>Runs <paramref name="script"/> in the page; an empty one is refused.</summary>
    public static void Run(string script)
    {
        if (string.IsNullOrWhiteSpace(script)) throw new ArgumentException("no script to run", nameof(script));
        lock (Scripts) Scripts.Add(script);
    }
}
