using ExiledToolkit.Web;
using PackRat.Core;
using UnityEngine;

namespace PackRat.Adapters;

/// <summary>
/// The component the engine updates each frame: it runs live apply and the load overflow when
/// they are due, and hands the page's messages to the tabs.
/// </summary>
internal sealed class Ticker : MonoBehaviour
{
    internal static WebPage Page;
    internal static PageInbox Inbox;
    internal static Tabs Tabs;
    internal static Action<string> Log = _ => { };

    private void Update()
    {
        var now = Time.time;
        LiveApply.Tick(now);
        Overflow.Tick(now);
        if (Inbox == null || Tabs == null) return;
        while (Inbox.TryTake(out var message))
        {
            // One bad message is logged and the rest are still handled.
            try { Tabs.Handle(PageCommand.Parse(message)); }
            catch (Exception e) { Log("page message not handled: " + e.Message); }
        }
    }
}
