// The start example: it plays the host's part only (BepInEx 5, Unity and the game, all stand-ins
// from stubs/), starts PackRat.PackRatPlugin and runs each of its jobs once, printing the
// plug-in's log lines (BepInEx's console) and the chests' contents before and after.
using BepInEx;
using PackRat;
using UnityEngine;
using Object = UnityEngine.Object;

// Each Start gets its own subfolder, so the fresh run and the legacy run never share a config
// file.
var root = Directory.CreateTempSubdirectory("packrat5-start").FullName;

Step("1. BepInEx starts the plug-in with no earlier settings: Awake writes Packrat.cfg");
// Only the config file this run writes matters, so its object is destroyed at once.
Object.Destroy(Start(Path.Combine(root, "fresh")));

Step("2. It starts again beside a legacy com.yourname.packrat.cfg: Awake migrates it (job 10)");
var dir = Path.Combine(root, "legacy");
Directory.CreateDirectory(dir);
File.WriteAllText(Path.Combine(dir, "com.yourname.packrat.cfg"), "[Items]\nKeep = Wood=5\n");
var plugin = Start(dir);
// Printing the Keep line of the new file shows whether the legacy value Wood=5 was carried over.
Console.WriteLine("Packrat.cfg: " + File.ReadLines(Path.Combine(dir, "Packrat.cfg")).First(l => l.StartsWith("Keep")));

Step("3. The world: the player carries loot in the rows below the protected first row; chests stand around");
// Localize maps "$item_wood" to "Wood", so the plug-in's messages and preview rows show plain
// names.
foreach (var word in new[] { "Wood", "Stone", "Resin" }) Localization.instance.AddWord("item_" + word.ToLowerInvariant(), word);
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
var pack = player.GetInventory();
// AddItem takes a column and then a row. These four stacks sit in row 1, columns 0 to 3, and two
// of them are wood (30 and 10).
pack.AddItem(Item("wood", 30), 0, 1);
pack.AddItem(Item("stone", 40), 1, 1);
pack.AddItem(Item("resin", 20), 2, 1);
pack.AddItem(Item("wood", 10), 3, 1);
// The chests stand 3, 5 and 8 units away. The player's id is 1, so the chest owned by 2 belongs to
// another peer.
var chests = new Dictionary<string, Container>
{
    ["wood chest"] = Chest(3, 1, Item("wood", 20)),
    ["stone chest"] = Chest(5, 1, Item("stone", 10)),
    ["resin chest, first held by peer 2"] = Chest(8, 2, Item("resin", 5)),
};
var locked = Chest(10, 3, Item("stone", 1));
// 9 is not the player's id, so this chest stays private to someone else.
locked.m_privateTo = 9;
chests["stone chest, private to another player"] = locked;
Show();

Step("4. The player presses K: an ownership pass asks peer 2 for its chest, then the sort (jobs 7, 9)");
Input.Press(KeyCode.K);
// K is held for a 1.5 s frame. After it is released, two more frames give the ownership exchange
// and the sort time to finish before Show.
MonoBehaviour.RunFrame(1.5f);
Input.Release(KeyCode.K);
MonoBehaviour.RunFrame(0.3f);
MonoBehaviour.RunFrame(0.3f);
Show();

Step("5. More loot; Shift+K opens the deposit preview (job 8)");
pack.AddItem(Item("wood", 40), 4, 1);
pack.AddItem(Item("stone", 20), 5, 1);
Input.Press(KeyCode.LeftShift);
Input.Press(KeyCode.K);
MonoBehaviour.RunFrame(1.5f);
Input.Release(KeyCode.K);
Input.Release(KeyCode.LeftShift);
GUI.Shown.ForEach(row => Console.WriteLine("  | " + row));

Step("6. The player deposits only 12 wood, confirms, and the preview's amounts are sorted");
// The field is named by the item's token, so 12 applies to wood only.
GUI.Type("PackRatQuantity:$item_wood", "12");
MonoBehaviour.RunFrame(0.1f);
GUI.Click("Deposit selected");
MonoBehaviour.RunFrame(0.1f);
// Only rows starting with "[x]" are the selected ones; they are printed after confirming.
GUI.Shown.Where(row => row.StartsWith("[x]")).ToList().ForEach(row => Console.WriteLine("  | " + row));
MonoBehaviour.RunFrame(0.3f);
MonoBehaviour.RunFrame(0.3f);
Show();

Object.Destroy(plugin);
Directory.Delete(root, true);

// BepInEx creates the plug-in's object with its config folder set; the plug-in's Awake runs.
GameObject Start(string configDir)
{
    Paths.ConfigPath = configDir;
    var host = new GameObject("BepInEx");
    host.AddComponent<PackRatPlugin>();
    return host;
}

Container Chest(float distance, long owner, ItemDrop.ItemData content)
{
    var go = new GameObject("piece_chest_wood(Clone)");
    go.transform.position = new Vector3(distance, 0, 0);
    // The chest's ZDO owner sets which peer owns it.
    go.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
    var chest = go.AddComponent<Container>();
    chest.GetInventory().AddItem(content, 0, 0);
    return chest;
}

static ItemDrop.ItemData Item(string name, int stack) =>
    new() { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_maxStackSize = 50 } };

void Show()
{
    Console.WriteLine("Player: " + Contents(pack));
    foreach (var (name, chest) in chests) Console.WriteLine(name + ": " + Contents(chest.GetInventory()));
}

static string Contents(Inventory inv) => string.Join(" ", inv.GetAllItems()
    .OrderBy(i => i.m_gridPos.y * inv.GetWidth() + i.m_gridPos.x).Select(i => i.m_shared.m_name[6..] + ":" + i.m_stack));

static void Step(string title) => Console.WriteLine(Environment.NewLine + "== " + title);
