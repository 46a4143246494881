using ExiledToolkit.Web;
using PackRat.Core;

namespace PackRat.Adapters;

/// <summary>The settings page in the toolkit plug-in: runs this plug-in's scripts in it.</summary>
internal sealed class WebPage(Action<string> log)
{
    /// <summary>Runs a script in the page; a failure is logged, never thrown.</summary>
    public void Run(string script)
    {
        try { PageScripts.Run(script); }
        catch (Exception e) { log("could not run a script in the settings page: " + e.Message); }
    }

    /// <summary>Turns the scroll bars of the page's wide bag grids on or off.</summary>
    public void SetScrollBars(bool on) => Run(BagScroll.Script(on));
}
