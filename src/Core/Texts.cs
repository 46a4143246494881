namespace PackRat.Core;

/// <summary>
/// The words the plugin shows itself, in both languages: an adapter passes
/// the game's language flag and gets text back.
/// </summary>
public static class Texts
{
    /// <summary>The mod's name, in the game's language.</summary>
    public static string Source(bool zh) => zh ? "背包达人" : "Pack Rat";

    public static string Saved(bool zh) =>
        zh ? "已保存。游戏中立即生效，否则读档时生效。"
           : "Saved. Applies right away in a game, or when you load a save.";

    public static string NotSaved(bool zh) => zh ? "未保存：" : "Not saved: ";

    /// <summary>What the player sees when a load stripped a shrunk bag, or when
    /// they switched the mod off: how many items no longer fit, and where they
    /// went. None when nothing moved and the mod is not being removed.</summary>
    public static (string Title, string Body)? AfterLoad(bool isUninstallPrep,
        int toShoppingBags, int toFloor, int leftInPlace, bool zh)
    {
        // Null when nothing moved. In the Chinese text, concatenating null adds nothing.
        string? moved = Moved(toShoppingBags, toFloor, leftInPlace, zh);
        // The removal message shows even when nothing moved.
        if (isUninstallPrep) return zh
            ? ("背包达人可以安全移除了",
                "所有大小和重量已恢复为游戏原值。" + moved + "请先存档，再移除本模组。")
            : ("Pack Rat is safe to remove",
                "Every size and weight is back to the game's own. "
                + (moved == null ? "" : moved + " ")
                + "Save the game, then remove the mod.");
        // Null means no message is shown.
        if (moved == null) return null;
        // With 2 moved to the shopping bags, 1 to the floor and 0 left in place, the count is 3.
        // The title is "3 items no longer fit", and the body reads "2 went into the shopping bags
        // in the living room, 1 went on the floor."
        int count = toShoppingBags + toFloor + leftInPlace;
        return (zh ? $"{count} 件物品放不下了"
                   : count == 1 ? "1 item no longer fit" : $"{count} items no longer fit", moved);
    }

    /// <summary>
    /// Only the counts above zero get a part. The English parts are joined with commas and end in
    /// one full stop. Each Chinese part carries its own full stop.
    /// </summary>
    private static string? Moved(int toShoppingBags, int toFloor, int leftInPlace, bool zh) =>
        toShoppingBags + toFloor + leftInPlace == 0 ? null : zh
            ? (toShoppingBags > 0 ? $"{toShoppingBags} 件装进了客厅的购物袋。" : "")
              + (toFloor > 0 ? $"{toFloor} 件放在了地上。" : "")
              + (leftInPlace > 0 ? $"{leftInPlace} 件留在了原来的背包里。" : "")
            : string.Join(", ", (toShoppingBags > 0
                ? [$"{toShoppingBags} went into the shopping bags in the living room"] : Array.Empty<string>())
                .Concat(toFloor > 0 ? [$"{toFloor} went on the floor"] : Array.Empty<string>())
                .Concat(leftInPlace > 0 ? [$"{leftInPlace} stayed where they were"] : Array.Empty<string>())) + ".";
}
