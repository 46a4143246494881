/*
 * Holds the player's container size settings (an overall scale, per-category rules and per-item
 * rows) and works out each container's grid and weight limit from them. For each axis, GridOf
 * takes the item's row value first, then the category's fixed cell count, then the game size times
 * the category's scale, falling back to the overall scale. TryParse reads the JSON leniently,
 * clamping numbers into range and skipping entries it cannot use. ToJson writes back only
 * non-default values, in a shape TryParse can read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PackRat.Core
{
    /// <summary>容器的寬與高（格數）。</summary>
    public readonly record struct Size(int W, int H)
    {
        /// <summary>
        /// Prints width then height, so Size(6, 8) gives 6x8.
        /// </summary>
        public override string ToString() => W + "x" + H;
    }

    /// <summary>
    /// 容器分類。
    /// </summary>
    public enum Category { Bags, Vehicles, SmallStorage, MediumStorage, LargeStorage, ExtraLargeStorage }

    /// <summary>一個分類的設定值。只有倍率可以繼承「全部」，格數與公斤數沒有這個選項。</summary>
    public sealed record CategoryRule(double Scale, int? W, int? H)
    {
        /// <summary>
        /// A scale of 1 means the category has no scale of its own, so ScaleOf falls back to All.
        /// </summary>
        public static readonly CategoryRule None = new(1, null, null);

        /// <summary>什麼都沒填，等同沒有這個分類，存檔時直接捨棄。</summary>
        public bool IsEmpty => Scale == 1 && W == null && H == null;
    }

    /// <summary>單一容器的格數與公斤數。空白欄位代表這個欄位不覆蓋。</summary>
    public sealed record GridRow(int? W, int? H, double? Kg)
    {
        /// <summary>三格都空白就等於沒有這一列，存檔時直接捨棄。</summary>
        public bool IsEmpty => W == null && H == null && Kg == null;
    }

    /// <summary>
    /// 玩家收納設定的直接儲存：總倍率、分類覆蓋、單容器覆蓋。
    /// </summary>
    public sealed class Inventories
    {
        /// <summary>倍率的界線。</summary>
        public const double MinScale = 0.5;
        public const double MaxScale = 3;

        /// <summary>格數的界線。</summary>
        public const int MinCells = 1;
        public const int MaxCells = 30;

        /// <summary>公斤數的界線。</summary>
        public const double MinKg = 0.5;
        public const double MaxKg = 9999;

        /// <summary>
        /// Overall scale 1 with empty maps. TryParse returns this for blank text and on every
        /// error.
        /// </summary>
        public static readonly Inventories Default = new(1, new Dictionary<Category, CategoryRule>(), new Dictionary<int, GridRow>());

        public Inventories(double all, IReadOnlyDictionary<Category, CategoryRule> cats, IReadOnlyDictionary<int, GridRow> rows)
        {
            // Only the overall scale is clamped here. The maps are stored as passed, so callers
            // outside TryParse must clamp their own values.
            All = ClampScale(all);
            Cats = cats;
            Rows = rows;
        }

        /// <summary>份量倍率全部。</summary>
        public double All { get; }

        /// <summary>分類覆蓋，鍵是分類。</summary>
        public IReadOnlyDictionary<Category, CategoryRule> Cats { get; }

        /// <summary>容器覆蓋，鍵是物品 ID。</summary>
        public IReadOnlyDictionary<int, GridRow> Rows { get; }

        /// <summary>分類的設定值；沒有就回傳空的設定。</summary>
        public CategoryRule RuleOf(Category category) => Cats.TryGetValue(category, out var rule) ? rule : CategoryRule.None;

        /// <summary>分類實際使用的份量倍率；沒有個別倍率就沿用「全部」。</summary>
        public double ScaleOf(Category category)
        {
            var scale = RuleOf(category).Scale;
            // Because 1 means unset, a category cannot force 1 against a different All. With All 2
            // and a category scale of 1, the result is 2.
            return scale == 1 ? All : scale;
        }

        /// <summary>容器實際使用的格數。遊戲尺寸不是正數時原樣回傳。</summary>
        public Size GridOf(int id, Size game)
        {
            // Guards against zero or negative game sizes, which would otherwise be scaled up to at
            // least 1.
            if (game.W <= 0 || game.H <= 0)
                return game;
            Rows.TryGetValue(id, out var row);
            var category = Categories.Of(id, game);
            var rule = RuleOf(category);
            var scale = ScaleOf(category);
            // For a 5x4 bag with All 1.5 and no rule or row, w = round(7.5) = 8 and h = 6. A row
            // with W 10 gives 10x6.
            int w = row?.W ?? rule.W ?? Scaled(game.W, scale), h = row?.H ?? rule.H ?? Scaled(game.H, scale);
            return new(w, h);
        }

        /// <summary>容器實際使用的承重。</summary>
        public int LimitOf(int id, int gameLimit, double carryWeight)
        {
            // A row's kg wins over the carry multiplier. It is multiplied by 1000 and rounded, so
            // 2.5 gives 2500, then held within 1..MaxLimit.
            if (Rows.TryGetValue(id, out var row) && row.Kg is double kg)
                return (int)Math.Clamp(Math.Round(kg * 1000, MidpointRounding.AwayFromZero), 1, CarryWeight.MaxLimit);
            return CarryWeight.Scaled(gameLimit, carryWeight);
        }

        /// <summary>遊戲尺寸乘上倍率，四捨五入到格，最小 1。</summary>
        private static int Scaled(int cells, double scale) => Math.Max(1, (int)Math.Round(cells * scale, MidpointRounding.AwayFromZero));

        /// <summary>
        /// NaN and infinities become 1, not a bound.
        /// </summary>
        private static double ClampScale(double scale) => double.IsFinite(scale) ? Math.Clamp(scale, MinScale, MaxScale) : 1;

        /// <summary>格數欄位收斂到 1..30；不是整數就以「沿用」處理。</summary>
        private static int? Cells(JsonNode? node) => Json.Int(node) is int cells ? Math.Clamp(cells, MinCells, MaxCells) : null;

        /// <summary>解析 PackRat 的收納設定文字。空白代表沒有設定；格式錯誤或內容不是物件時回報錯誤。</summary>
        public static bool TryParse(string json, out Inventories settings, out string error)
        {
            // Both outputs are preset, so every failing return leaves settings at Default. Blank
            // text counts as success.
            settings = Default;
            error = "";
            if (string.IsNullOrWhiteSpace(json))
                return true;
            JsonObject? root;
            // Only JsonException is caught. Valid JSON that is not an object, such as an array,
            // gives a null root instead.
            try { root = JsonNode.Parse(json) as JsonObject; }
            catch (JsonException e) { error = e.Message; return false; }
            if (root == null)
            {
                error = "the file is not a JSON object";
                return false;
            }

            // A missing or non-object scale leaves this null, and the ?. lookups below then pass
            // null on.
            var scale = root["scale"] as JsonObject;
            var cats = new Dictionary<Category, CategoryRule>();
            var rows = new Dictionary<int, GridRow>();
            // The shorthand keys are read first. The "storage" key sets one scale on all four
            // storage categories. A "cats" entry without "x" keeps the shorthand scale.
            if (Json.Number(scale?["bag"]) is double bag)
                cats[Category.Bags] = new(ClampScale(bag), null, null);
            if (Json.Number(scale?["vehicle"]) is double vehicle)
                cats[Category.Vehicles] = new(ClampScale(vehicle), null, null);
            if (Json.Number(scale?["storage"]) is double storage)
                foreach (var category in Categories.Storage)
                    cats[category] = new(ClampScale(storage), null, null);
            // Cats entries override the shorthand, and cell counts come only from here. Unknown
            // keys and non-object values are skipped. With storage 2 and small {"w":5}, small ends
            // with scale 2 and width 5.
            if (root["cats"] is JsonObject catsNode)
                foreach (var (key, value) in catsNode)
                    if (Categories.TryParse(key, out var category) && value is JsonObject entry)
                        cats[category] = new(Json.Number(entry["x"]) is double x ? ClampScale(x)
                            : cats.GetValueOrDefault(category, CategoryRule.None).Scale, Cells(entry["w"]), Cells(entry["h"]));
            // Drops rules that ended as scale 1 with no cell counts, such as bag 1, so they are
            // not stored as overrides.
            foreach (var category in Categories.All)
                if (cats.TryGetValue(category, out var r) && r.IsEmpty)
                    cats.Remove(category);
            if (root["rows"] is JsonObject rowsNode)
                foreach (var (key, value) in rowsNode)
                    if (Json.TryId(key, out var id) && value is JsonObject entry)
                    {
                        // Cells and kg are clamped into range. A row whose three fields are all
                        // missing or unreadable is dropped.
                        var row = new GridRow(Cells(entry["w"]), Cells(entry["h"]), Json.Number(entry["kg"]) is double kg
                            ? Math.Clamp(kg, MinKg, MaxKg) : null);
                        if (!row.IsEmpty)
                            rows[id] = row;
                    }
            // The overall scale defaults to 1 and is clamped by the constructor. The category
            // scales were clamped on their own and do not depend on it.
            settings = new(Json.Number(scale?["all"]) ?? 1, cats, rows);
            return true;
        }

        /// <summary>輸出成 TryParse 讀得回來的 JSON，之後可以手動編輯再載入。</summary>
        public string ToJson()
        {
            var scale = new JsonObject();
            // Only values that differ from the defaults are written, but the scale, cats and rows
            // objects are always present, even when empty.
            if (All != 1)
                scale["all"] = All;
            var cats = new JsonObject();
            // Walking Categories.All keeps the category order fixed from run to run.
            foreach (var category in Categories.All)
            {
                var rule = RuleOf(category);
                if (rule.IsEmpty)
                    continue;
                var obj = new JsonObject();
                if (rule.Scale != 1)
                    obj["x"] = rule.Scale;
                if (rule.W is int w)
                    obj["w"] = w;
                if (rule.H is int h)
                    obj["h"] = h;
                cats[Categories.Key(category)] = obj;
            }
            var rowsJson = new JsonObject();
            // Rows are sorted by ID and keyed with invariant-culture digits, so the output is
            // stable. A row with no fields is written as {}, which TryParse drops on reload.
            foreach (var (id, row) in Rows.OrderBy(r => r.Key))
            {
                var obj = new JsonObject();
                if (row.W is int w)
                    obj["w"] = w;
                if (row.H is int h)
                    obj["h"] = h;
                if (row.Kg is double kg)
                    obj["kg"] = kg;
                rowsJson[id.ToString(CultureInfo.InvariantCulture)] = obj;
            }
            // Written compact, with no indentation.
            return new JsonObject { ["scale"] = scale, ["cats"] = cats, ["rows"] = rowsJson }.ToJsonString();
        }
    }
}
