/*
 * The extra slot in the emote-wheel plugin: picking it toggles the emote, the wheel's own emotes
 * end it, the info text names it with the key, and the icon lands on the slot's page.
 */
using System.Linq;
using BetterEmote.Patches;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class WheelTests
{
    [Fact]
    public void PickingTheSlotStartsTheEmoteAndPickingItAgainEndsIt()
    {
        using var world = new World();
        world.Start(wheel: true);
        // Page 3 and field id 21 are what the later 'wheel 21' commands pick.
        Assert.Contains("BetterEmotes erkannt – 'Absolute Peak' im Emote-Rad auf Seite 3 (Feld-ID 21).", world.Log);

        world.Run("wheel 21");
        Assert.Contains("#0 Anna active=True", world.Show());
        world.Run("wheel 21");
        Assert.Contains("#0 Anna active=False", world.Show());
    }

    [Fact]
    public void OurSlotStopsAStandardEmoteAndAnOwnEmoteEndsOurs()
    {
        using var world = new World();
        var game = world.Start(wheel: true);

        // A standard emote runs first; picking our slot must start ours and clear performingEmote,
        // and the wheel's slot 3 must do the reverse.
        world.Run("performingEmote", "wheel 21");
        Assert.Contains("active=True", world.Show());
        Assert.False(game.Local.performingEmote);
        world.Run("wheel 3");
        Assert.Contains("active=False", world.Show());
        Assert.True(game.Local.performingEmote);
    }

    [Fact]
    public void KeyDoesNothingWhileTheWheelIsOpen()
    {
        using var world = new World();
        world.Start(wheel: true);

        // Opens the wheel through the wheel plugin's own patch; World resets this flag for every
        // test.
        EmoteKeybindPatch.onEmoteKeyWheelStarted();
        world.Run("K");
        Assert.Contains("active=False", world.Show());
    }

    [Theory]
    [InlineData("K", "Rad-Info: Absolute Peak | [K]\n")]
    [InlineData("None", "Rad-Info: Absolute Peak | \n")]
    public void InfoTextShowsTheNameAndTheKey(string key, string info)
    {
        using var world = new World("[Controls]\nEmoteKey = " + key + "\n");
        world.Start(wheel: true);

        world.Run("wheel 21");
        // With the key switched off, the info text ends after the separator, with no bracketed
        // key.
        Assert.Contains(info, world.Log);
    }

    [Fact]
    public void IconWithCaptionLandsOnTheSlotsPageOncePerWheel()
    {
        using var world = new World("[Wheel]\nIconScale = 2\n");
        world.Start(wheel: true);

        // Two picks in one wheel, so Single proves the icon is placed once, on page 3, which is
        // pages[2].
        world.Run("wheel 1", "wheel 21");
        var wheel = EmoteKeybindPatch.SelectionWheel;
        var icons = wheel.pages[2].transform.Cast<Transform>().Where(t => t.name == "RentaBex_AbsolutePeakIcon").ToArray();
        var icon = Assert.Single(icons);
        // The stub's LoadImage takes the width from the PNG header, so 64 is the loaded image's
        // own width.
        Assert.Equal(64, icon.GetComponent<Image>().sprite.texture.width);
        Assert.Equal("Absolute Peak", icon.Find("Label").GetComponent<Text>().text);
        Assert.Equal(new Vector2(180f, 180f), ((RectTransform)icon).sizeDelta);
        var slot = wheel.pages[0].transform.Find("Block5");
        // The icon lands on template Block5 of page 0; a small squared-distance tolerance absorbs
        // float error from world positions computed through parents.
        Assert.True((icon.position - slot.position).sqrMagnitude < 1e-6f);
        Assert.Contains("Rad-Icon platziert (Seite 3, Feld 3, Vorlage 'Block5'", world.Log);
    }
}
