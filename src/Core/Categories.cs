/*
 * Sorts containers into six categories and maps each category to and from the short key used in
 * the settings JSON. Of first checks a fixed set of vehicle IDs, then treats every other ID below
 * 1000 as a bag, and sizes the rest as storage by the game's cell count against three thresholds.
 * TryParse searches All, so it accepts exactly the keys that Key returns.
 */
namespace PackRat.Core
{
    /// <summary>容器的分類。</summary>
    public static class Categories
    {
        public const int SmallMaxCells = 24;
        public const int MediumMaxCells = 60;
        public const int LargeMaxCells = 140;

        /// <summary>
        /// Order matters: TryParse searches in this order, and ToJson writes categories in this
        /// order.
        /// </summary>
        public static readonly Category[] All =
        {
            Category.Bags, Category.Vehicles, Category.SmallStorage, Category.MediumStorage, Category.LargeStorage, Category.ExtraLargeStorage,
        };

        /// <summary>storage 倍率會同時影響的分類。</summary>
        public static readonly Category[] Storage =
        {
            Category.SmallStorage, Category.MediumStorage, Category.LargeStorage, Category.ExtraLargeStorage,
        };

        /// <summary>判斷一個容器屬於哪一類；交通工具是固定的 ID，其餘看 ID 與格數。</summary>
        public static Category Of(int id, Size game)
        {
            // The vehicle check runs before the ID < 1000 check, so IDs 3 and 4 become vehicles,
            // not bags.
            if (id is 3 or 4
                or 1022 or 1023
                or 115003)
                return Category.Vehicles;
            if (id < 1000)
                return Category.Bags;
            // The game size is used, not the overridden one. A 6x10 grid has 60 cells and is
            // medium, 61 cells would be large, and anything over 140 is extra large.
            var cells = game.W * game.H;
            return cells <= SmallMaxCells ? Category.SmallStorage
                : cells <= MediumMaxCells ? Category.MediumStorage
                : cells <= LargeMaxCells ? Category.LargeStorage
                : Category.ExtraLargeStorage;
        }

        /// <summary>分類進收納設定 JSON 時用的鍵。</summary>
        public static string Key(Category category) => category switch
        {
            Category.Bags => "bags",
            Category.Vehicles => "vehicles",
            Category.SmallStorage => "small",
            Category.MediumStorage => "medium",
            Category.LargeStorage => "large",
            _ => "xlarge",
        };

        public static bool TryParse(string key, out Category category)
        {
            foreach (var c in All)
                if (Key(c) == key)
                {
                    category = c;
                    return true;
                }
            // On failure, Bags is only a placeholder for the out value, so callers must check the
            // return value.
            category = Category.Bags;
            return false;
        }
    }
}
