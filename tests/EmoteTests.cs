/*
 * The emote from the example's start: the key toggles it under its rules, and the pose blends in
 * to the settings and back out into the idle animation.
 */
using Xunit;

namespace Tests;

public class EmoteTests
{
    [Fact]
    public void KeyStartsTheEmoteAndEndsIt()
    {
        using var world = new World();
        world.Start();

        // Two presses in separate frames: the first turns the emote on for player 0, the second
        // turns it off again.
        world.Run("K");
        Assert.Contains("#0 Anna active=True", world.Show());
        world.Run("K");
        Assert.Contains("#0 Anna active=False", world.Show());
    }

    [Theory]
    [InlineData("Ctrl+K")]
    [InlineData("Alt+K")]
    [InlineData("menu", "K")]
    [InlineData("isWalking", "K")]
    public void KeyDoesNothingWhileBlocked(params string[] commands)
    {
        using var world = new World();
        world.Start();

        // World.Run gives each command its own frame, so 'menu' or the isWalking flag is already
        // set when K arrives, while the Ctrl and Alt cases are each a single command.
        world.Run(commands);
        Assert.Contains("active=False", world.Show());
    }

    [Theory]
    [InlineData("isWalking")]
    [InlineData("isPlayerDead")]
    [InlineData("performingEmote")]
    public void EmoteEndsWhenThePlayerCanNoLongerEmote(string flag)
    {
        using var world = new World();
        world.Start();

        // The emote is started first, and the flag set in the next frame must end it, which the
        // show line afterwards proves.
        world.Run("K", flag);
        Assert.Contains("active=False", world.Show());
    }

    [Fact]
    public void ArmsRiseToTheSettingsAndFadeBackIntoTheIdlePose()
    {
        // Only blend time and the arm values are set; the test expects full weight after 30 waited
        // frames.
        using var world = new World("[Animation]\nBlendInSeconds = 0.5\nUpperArmLift = 30\nForearmOutward = 10\n");
        var game = world.Start();
        world.Run("wait 2");
        // Local rotations of every bone after two frames, the reference that the blended-out pose
        // must match exactly.
        var idle = World.Pose(game.Players[0]);

        world.Run("K", "wait 30");
        float[] n = World.Numbers(world.Show());
        Assert.Equal(1f, n[0]);
        // Show numbers: index 0 is the weight, 1 to 3 the upper arm, forearm and fingers of L, and
        // 4 to 6 the same for R; the upper arm gets a one-degree margin, the forearm 0.1.
        foreach (int side in new[] { 1, 4 })
        {
            Assert.InRange(n[side], 29f, 31f);
            Assert.Equal(10f, n[side + 1], 0.1f);
            Assert.Equal(0f, n[side + 2]);
        }

        // K again starts the blend-out, and after 22 frames every local rotation must equal the
        // idle capture field for field, with no leftover offset.
        world.Run("K", "wait 22");
        Assert.Equal(idle, World.Pose(game.Players[0]));
    }

    [Fact]
    public void OtherBoneNamingIsFound()
    {
        using var world = new World("[Debug]\nDebugLogging = true\n");
        var game = world.Start();
        // Bones 0 and 1 and 18 and 19, the arms of each side, get another naming scheme, which the
        // emote must still resolve.
        var bones = game.Players[0].thisPlayerModel.bones;
        (bones[0].name, bones[1].name, bones[18].name, bones[19].name) = ("upper_arm.L", "forearm.L", "upper_arm.R", "forearm.R");

        world.Run("K", "wait 30");
        // Only the left upper arm is checked, within 4 to 6 degrees under default settings.
        Assert.InRange(World.Numbers(world.Show())[1], 4f, 6f);
        Assert.Contains("Finger gefunden: L=5, R=5, Ruhepose für 22/22 Knochen.", world.Log);
        Assert.Contains("Knochen gefunden für Anna.", world.Log);
    }

    [Fact]
    public void ModelWithoutArmBonesIsNeverPosed()
    {
        using var world = new World();
        var game = world.Start();
        // Both upper arms get names the lookup does not match, as the logged list of found bones
        // shows.
        var bones = game.Players[0].thisPlayerModel.bones;
        (bones[0].name, bones[18].name) = ("arm_upper.L", "arm_upper.R");
        world.Run("wait 2");
        var idle = World.Pose(game.Players[0]);

        world.Run("K", "wait 30");
        Assert.Contains("Arm-Knochen für Spieler Anna nicht gefunden – Emote deaktiviert. Gefunden: "
            + "arm_upper.L, arm.L_lower, hand.L, arm_upper.R, arm.R_lower, hand.R", world.Log);
        // K was pressed, yet every bone keeps its idle rotation: a model without arm bones is left
        // alone.
        Assert.Equal(idle, World.Pose(game.Players[0]));
    }
}
