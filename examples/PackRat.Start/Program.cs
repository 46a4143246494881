// The start example: it plays the host's part only (BepInEx 6, the toolkit plug-in and the game,
// all stand-ins from stubs/), loads PackRat.Plugin and runs each of its jobs once, printing the
// plug-in's log lines, the toasts it shows and the scripts it runs in the settings page.
using System.Reflection;
using BepInEx;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using PackRat;
using PackRat.Core;
using UnityEngine;

// PlayerBag and Box are bag table ids, and BigItem and SmallItem are item table ids. Player is the
// owner id shared by the player's bag and every saved item, so GetOwnerBagWeight(Player) and
// Bags() find them under it.
const int PlayerBag = 7, Box = BuildComponent.DoorBoxBagId, BigItem = 3, SmallItem = 4;
const long Player = 1;
// These counters let News print only the toasts and scripts added since its previous call.
int toastsSeen = 0, scriptsSeen = 0;

// The player's BepInEx config folder, holding the settings an earlier run saved.
Paths.ConfigPath = Directory.CreateTempSubdirectory("packrat-start").FullName;
// The file is named after the plug-in's GUID, as BepInEx names a plug-in's config file. Its
// section and key match those Settings binds, so Load starts from a carry weight of 1.5 instead of
// the default.
var guid = typeof(Plugin).GetCustomAttribute<BepInPlugin>()!.GUID;
File.WriteAllText(Path.Combine(Paths.ConfigPath, guid + ".cfg"), "[Pack Rat]\nCarry weight = 1.5\n");

Step("1. BepInEx loads the plug-in: settings, hooks, live apply, the settings page and the ticker");
var plugin = new Plugin();
// Load runs before any table exists, so the saved settings are read now and reach the tables only
// when the world starts.
plugin.Load();
News();

Step("2. The game reads its tables and starts the world: the tables are written on world start");
var tables = new ConfigManager();
// The tables are filled before Initialize, so the start of the world finds them. With the carry
// weight of 1.5, the limit printed below should differ from the table's 1000 g.
tables._Config_Bag_Dict![PlayerBag] = new Config_Bag { _ID_k__BackingField = PlayerBag, _Burden_k__BackingField = 1000, _Size_k__BackingField = new([2, 2]) };
tables._Config_Bag_Dict[Box] = new Config_Bag { _ID_k__BackingField = Box, _Burden_k__BackingField = 5000, _Size_k__BackingField = new([4, 5]) };
tables._Config_Item_Dict![BigItem] = new Config_Item { _ID_k__BackingField = BigItem, _weight_k__BackingField = 500, _Size_k__BackingField = new([2, 2]) };
tables._Config_Item_Dict[SmallItem] = new Config_Item { _ID_k__BackingField = SmallItem, _weight_k__BackingField = 100, _Size_k__BackingField = new([1, 1]) };
var world = new BattleLogicWorld();
world.Initialize();
var player = new LeadingRole();
player.Components.Add(new TransformComponent());
var bag = new BagComponent(PlayerBag);
player.Components.Add(bag);
player.Components.Add(new BuildComponent());
// The player joins the agent list, and AddBag registers bag 7 under owner 1, before any saved item
// loads.
world._AgentManager!._agentList_k__BackingField!.Add(player);
var items = world._ItemManager!;
items.AddBag(Player, PlayerBag);
Console.WriteLine($"   the player's bag may hold {bag._Burden_k__BackingField} g (the game's table says 1000 g)");

Step("3. The saved items load into the 2x2 bag: the table is written again, what does not fit is held,");
Console.WriteLine("   then put into a shopping bag once the world has settled, with a toast");
// The 2x2 bag has four cells and item 1 fills all of them, so items 2 and 3 find no room and are
// held.
items.LoadItemsFromSave(new([Saved(1, BigItem), Saved(2, BigItem), Saved(3, SmallItem)]));
Bags();
// Bags runs once before and once after three seconds of frames, showing the held items and then
// where they were moved.
Frames(3);
Bags();
News();

Step("4. The player changes the carry and item weights: the change is applied live");
// Bind with the same section and key gives back the existing entry. Setting its Value raises
// SettingChanged, which Settings turns into LiveApply.Request. The next frame's tick applies the
// change.
plugin.Config.Bind("Pack Rat", "Carry weight", 1.0, "").Value = 2.0;
plugin.Config.Bind("Pack Rat", "Item weight", 1.0, "").Value = 0.5;
Frames(1);
// With a carry weight of 2.0, the table's 1000 g limit becomes 2000 g.
Console.WriteLine($"   the player's bag may now hold {bag._Burden_k__BackingField} g and weighs {items.GetOwnerBagWeight(Player)} g");

Step("5. The settings page sends its commands, each answered by a script or a log line;");
Console.WriteLine("   the saved sizes are applied live: the bag shrinks to 1x1, item 1 no longer fits and is moved");
// Posting only queues the messages. The frame below lets the ticker handle all six in order.
PageInbox.Post(PageCommand.Prefix + "load");
PageInbox.Post(PageCommand.Prefix + "load|data");
PageInbox.Post(PageCommand.Prefix + "noscript");
// The key "7" is PlayerBag: the bag becomes 1x1, and the 2x2 item 1 no longer fits.
PageInbox.Post(PageCommand.Prefix + "grids|save|{\"rows\":{\"7\":{\"w\":1,\"h\":1}}}");
PageInbox.Post(PageCommand.Prefix + "items|save|{\"ids\":{\"3\":{\"size\":[1,2]}}}");
// This JSON is cut off, so the item rules fail to parse and the page gets a "not saved" answer
// with the error.
PageInbox.Post(PageCommand.Prefix + "items|save|{\"ids\":{\"3\":");
Frames(1);
News();
Bags();

Step("6. The player turns the scroll bars off: the page is told");
plugin.Config.Bind("Pack Rat", "Scroll bars", true, "").Value = false;
News();

static ItemData Saved(long id, int configId) =>
    new() { InstanceId = id, OwnerId = Player, _ItemConfigId_k__BackingField = configId };

static void Step(string title) => Console.WriteLine(Environment.NewLine + "== " + title);

// The engine's frames, a tenth of a second each.
static void Frames(float seconds)
{
    // Each step advances 0.1 s, so Frames(1) runs about ten frames.
    for (float t = 0; t < seconds; t += 0.1f) MonoBehaviour.RunFrame(0.1f);
}

void Bags()
{
    // The cache is keyed by owner id. Every owner other than Player is a shopping bag made for
    // items that did not fit.
    foreach (var (owner, held) in items._OwnerCache_k__BackingField!)
        Console.WriteLine($"   {(owner == Player ? "player's bag" : "shopping bag " + owner)}: " + string.Join(", ",
            held.Select(i => $"item {i.InstanceId} ({i._ItemSize_k__BackingField.x}x{i._ItemSize_k__BackingField.y} at {i._BagPos_k__BackingField.x},{i._BagPos_k__BackingField.y})")));
}

// The toasts shown and the page scripts run since the last call.
void News()
{
    foreach (var toast in Toasts.Shown.Skip(toastsSeen))
        Console.WriteLine($"   toast ({toast.Kind}): {toast.Title}: {toast.Body}");
    foreach (var script in PageScripts.Ran.Skip(scriptsSeen))
        Console.WriteLine("   page script: " + (script.Length > 160 ? script[..160] + "…" : script));
    // The counts are taken after printing, so the next call starts where this one stopped.
    toastsSeen = Toasts.Shown.Count;
    scriptsSeen = PageScripts.Ran.Count;
}
