/*
 * Exercises the rebinding schema over the ModernMorrowindStyle and Controller defaults. Rebind
 * stores an override per profile, intent and slot, with conflicts handled by cancelling, swapping
 * or replacing. Clear records an emptied slot and Reset removes these records again. BindingsFor
 * and Resolve read the defaults merged with the recorded changes. Validate rejects a slot that has
 * both an override and a clear, and a schema id other than its own.
 */
using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Control rebinding over the profile defaults: slots, conflicts, clears and resets.
/// </summary>
public sealed class RebindingSchemaTests
{
    /// <summary>
    /// Alias so the long profile name does not crowd every call.
    /// </summary>
    const ArenaControlProfileV01 Modern = ArenaControlProfileV01.ModernMorrowindStyle;

    [Fact]
    public void Rebind_SetsAFreeBindingAndDefaultsFillTheSlots()
    {
        var schema = new ArenaRebindingSchemaV01();

        // K is unused in this profile, so even the Cancel disposition succeeds and reports
        // "BOUND".
        Assert.True(schema.Rebind(Modern, ArenaInputIntentV01.Jump, ArenaInputBindingSlotV01.Secondary, "K", ArenaBindingConflictDispositionV01.Cancel, out string reason));

        Assert.Equal("BOUND", reason);
        Assert.Equal("K", schema.BindingsFor(Modern, ArenaInputIntentV01.Jump)[ArenaInputBindingSlotV01.Secondary]);
        Assert.Equal("Space", schema.BindingsFor(Modern, ArenaInputIntentV01.Jump)[ArenaInputBindingSlotV01.Primary]);
        var inventory = schema.BindingsFor(Modern, ArenaInputIntentV01.Inventory);
        Assert.Equal(("Tab", "I"), (inventory[ArenaInputBindingSlotV01.Primary], inventory[ArenaInputBindingSlotV01.Secondary]));
        Assert.Equal("Mouse0", schema.BindingsFor(Modern, ArenaInputIntentV01.AttackCenterOrThrust)[ArenaInputBindingSlotV01.Mouse]);
        // The key bound as "K" is found under "k", so Resolve does not depend on the letter case
        // used at bind time.
        Assert.Equal(ArenaInputIntentV01.Jump, schema.Resolve(Modern)["k"]);
    }

    [Fact]
    public void Rebind_ConflictIsCancelledSwappedOrReplaced()
    {
        var schema = new ArenaRebindingSchemaV01();
        var slot = ArenaInputBindingSlotV01.Primary;

        // Lowercase "s" still collides with MoveBackward's default. Under Cancel the call fails
        // with a reason naming the other intent and records no override.
        Assert.False(schema.Rebind(Modern, ArenaInputIntentV01.MoveForward, slot, "s", ArenaBindingConflictDispositionV01.Cancel, out string reason));
        Assert.StartsWith("CONFLICT:MoveBackward", reason);
        Assert.Empty(schema.Overrides);

        // Swap gives MoveForward's old W to MoveBackward, so the two trade primary keys.
        Assert.True(schema.Rebind(Modern, ArenaInputIntentV01.MoveForward, slot, "S", ArenaBindingConflictDispositionV01.Swap, out _));
        Assert.Equal(("S", "W"), (schema.BindingsFor(Modern, ArenaInputIntentV01.MoveForward)[slot], schema.BindingsFor(Modern, ArenaInputIntentV01.MoveBackward)[slot]));

        // Replace takes W from MoveBackward and leaves that intent's primary slot empty instead of
        // giving it StrafeLeft's old key.
        Assert.True(schema.Rebind(Modern, ArenaInputIntentV01.StrafeLeft, slot, "W", ArenaBindingConflictDispositionV01.Replace, out _));
        Assert.False(schema.BindingsFor(Modern, ArenaInputIntentV01.MoveBackward).ContainsKey(slot));
        // Validate must accept the state left by the cancel, swap and replace sequence without
        // throwing.
        schema.Validate();
    }

    [Fact]
    public void Rebind_RefusesBindingsTheProfileDoesNotAllow()
    {
        var schema = new ArenaRebindingSchemaV01();

        // The reason checked below comes from this first call: keyboard profiles reject joystick
        // bindings, and Controller rejects mouse bindings.
        Assert.False(schema.Rebind(Modern, ArenaInputIntentV01.Jump, ArenaInputBindingSlotV01.Primary, "JoystickButton0", ArenaBindingConflictDispositionV01.Replace, out string reason));
        Assert.False(schema.Rebind(ArenaControlProfileV01.Controller, ArenaInputIntentV01.Jump, ArenaInputBindingSlotV01.Primary, "Mouse1", ArenaBindingConflictDispositionV01.Replace, out _));
        Assert.Equal("BINDING_NOT_ALLOWED_FOR_PROFILE", reason);
    }

    [Fact]
    public void ClearAndReset_EmptyASlotAndBringTheDefaultsBack()
    {
        var schema = new ArenaRebindingSchemaV01();
        // Jump's only default is Space in the primary slot, so clearing that slot leaves Jump with
        // no bindings and Space no longer resolves.
        schema.Clear(Modern, ArenaInputIntentV01.Jump, ArenaInputBindingSlotV01.Primary);
        Assert.Empty(schema.BindingsFor(Modern, ArenaInputIntentV01.Jump));
        Assert.False(schema.Resolve(Modern).ContainsKey("Space"));

        schema.Reset(Modern, ArenaInputIntentV01.Jump);

        Assert.Equal("Space", schema.BindingsFor(Modern, ArenaInputIntentV01.Jump)[ArenaInputBindingSlotV01.Primary]);
        // Reset brings the default back by dropping the clear record, not by adding an override.
        Assert.Empty(schema.ClearedBindings);
    }

    [Fact]
    public void Validate_RejectsTwoEntriesForOneSlotAndForeignSchemas()
    {
        var twice = new ArenaRebindingSchemaV01();
        twice.Overrides.Add(new ArenaControlBindingOverrideV01 { Profile = Modern, Intent = ArenaInputIntentV01.Jump, Slot = ArenaInputBindingSlotV01.Primary, Binding = "K" });
        twice.ClearedBindings.Add(new ArenaControlBindingClearV01 { Profile = Modern, Intent = ArenaInputIntentV01.Jump, Slot = ArenaInputBindingSlotV01.Primary });
        // An override and a clear for the same profile, intent and slot contradict each other.
        Assert.Throws<InvalidDataException>(twice.Validate);

        Assert.Throws<InvalidDataException>(new ArenaRebindingSchemaV01 { SchemaId = "OTHER" }.Validate);
    }
}
