/*
 * Drives the Shift+K deposit preview through the plug-in with key presses, GUI clicks and typed
 * text. The tests cover input blocking, cancelling, quantity editing and the protection toggle.
 * Rows read as selection, name, carried, kept and quantity to deposit, and the flint rows target
 * the chest the constructor fills.
 */
using PackRat;
using UnityEngine;
using static PackRatPlugin.Tests.World;

namespace PackRatPlugin.Tests;

/// <summary>The deposit preview's rules, driven through the plug-in as the game does.</summary>
public sealed class PreviewTests : IDisposable
{
    private readonly World _world = new();
    private readonly Inventory _chest;
    private Inventory Pack => _world.Player.GetInventory();

    public PreviewTests()
    {
        _chest = _world.Chest(3).GetInventory();
        // xUnit builds a new instance for each test, so every test starts with its own chest
        // holding flint:1.
        _chest.AddItem(Item("flint", 1), 0, 0);
    }

    public void Dispose() => _world.Dispose();

    private static void Frame(string click = null)
    {
        // The optional click is given first, then one 0.1 s frame runs.
        if (click != null) GUI.Click(click);
        MonoBehaviour.RunFrame(0.1f);
    }

    [Fact]
    public void While_open_and_briefly_after_game_input_is_blocked_and_the_camera_leaves_the_cursor_free()
    {
        _world.Add(new GameObject("Camera")).AddComponent<GameCamera>();
        Pack.AddItem(Item("flint", 30), 0, 1);
        _world.Plugin();

        Press(KeyCode.LeftShift, KeyCode.K);
        Frame();
        // Input stays blocked while the preview is open and just after Cancel; 0.3 s later it is
        // back and the cursor is locked again.
        Assert.False(GameApi.CanTakeInput(_world.Player));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Frame("Cancel  (Esc)");
        Assert.False(GameApi.CanTakeInput(_world.Player));
        MonoBehaviour.RunFrame(0.3f);

        Assert.True(GameApi.CanTakeInput(_world.Player));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Nothing_is_deposited_after_Escape_or_when_the_player_moved_before_the_confirmation_was_taken()
    {
        Pack.AddItem(Item("flint", 30), 0, 1);
        _world.Plugin();

        Press(KeyCode.LeftShift, KeyCode.K);
        // Escape closes the preview with nothing shown and nothing deposited.
        Input.Press(KeyCode.Escape);
        Frame();
        Input.Release(KeyCode.Escape);
        Assert.Empty(GUI.Shown);
        MonoBehaviour.RunFrame(0.3f);
        Assert.Equal("flint:1", Contents(_chest));

        Press(KeyCode.LeftShift, KeyCode.K);
        Frame("Deposit selected");
        // Moving away after confirming but before the deposit runs cancels it.
        _world.Player.transform.position = new Vector3(0, 0, 5);
        MonoBehaviour.RunFrame(0.3f);
        Assert.Equal("flint:1", Contents(_chest));
    }

    [Fact]
    public void Quantities_take_digits_only_and_at_most_what_fits_and_an_unselected_row_deposits_nothing()
    {
        var stoneChest = _world.Chest(4).GetInventory();
        stoneChest.AddItem(Item("stone", 1), 0, 0);
        Pack.AddItem(Item("flint", 30), 0, 1);
        Pack.AddItem(Item("stone", 10), 1, 1);
        _world.Plugin();

        Press(KeyCode.LeftShift, KeyCode.K);
        // 45 is more than the 10 stones carried, so the quantity becomes 10; the later 4x is
        // refused and 10 stays.
        GUI.Type("PackRatQuantity:$item_stone", "45");
        Frame("");
        GUI.Type("PackRatQuantity:$item_stone", "4x");
        Frame();
        Frame();
        // The flint row is unselected and keeps all 30, so none is deposited.
        Assert.Contains("[ ]  $item_flint  30  30  [0]", GUI.Shown);
        Assert.Contains("[x]  $item_stone  10  0  [10]", GUI.Shown);
        Frame("Deposit selected");
        MonoBehaviour.RunFrame(0.3f);

        Assert.Equal("flint:1", Contents(_chest));
        Assert.Equal("stone:11", Contents(stoneChest));
    }

    [Fact]
    public void The_protection_toggle_saves_the_setting_at_once_and_replans_with_protected_slots_before_a_deposit()
    {
        // The 30 flint in slot 0,0 are kept as protected, so only 5 of the 35 carried are offered.
        Pack.AddItem(Item("flint", 30), 0, 0);
        Pack.AddItem(Item("flint", 5), 0, 1);
        var plugin = _world.Plugin();

        Press(KeyCode.LeftShift, KeyCode.K);
        Assert.Contains("[x]  $item_flint  35  30  [5]", GUI.Shown);
        GUI.Click("Deposit selected");
        // The toggle saves DepositProtectedItems at once, and the next frame replans, offering all
        // 35.
        Frame(" Disable Portal Material Protection (Applies to Pressing K)");
        Assert.True(plugin.Config.Bind("Sort", "DepositProtectedItems", false, "").Value);
        Frame();

        Assert.Contains("[x]  $item_flint  35  0  [35]", GUI.Shown);
    }
}
