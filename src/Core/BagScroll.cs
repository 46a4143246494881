/*
 * Builds a page script that turns bag scrolling on or off, calling the handler only when the page
 * defines it.
 */
namespace PackRat.Core
{
    /// <summary>背包格的橫向捲動與滿欄貼上腳本。</summary>
    internal static class BagScroll
    {
        public static string Script(bool on) => "window.__slprBagsScroll&&window.__slprBagsScroll(" + (on ? "true" : "false") + ");";
    }
}
