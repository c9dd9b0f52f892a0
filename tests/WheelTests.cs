/*
 * Jobs 5 to 9: the saved wheel opened, pointed, saved, cleared, drawn, and the game's look held
 * while it is open, each through the host program, then the rules they rest on. Mouse movement up
 * points at slot 1, up and right at slot 2, and so on clockwise.
 */
using Xunit;

namespace ExpressionSaver.Tests;

/// <summary>
/// Spawned seeds hint=1 and any slot lines, then loads a level and waits past the restore and hint
/// times, so Mouse2 opens the wheel at once. Tests open the wheel with Mouse2, point with move,
/// save or clear with Mouse1, and check the status line, the state file or the printed screen.
/// </summary>
public class WheelTests
{
    // A spawned player, with the first hint already closed.
    static HostProgram Spawned(string slots = "", string cfg = null)
    {
        // The caller owns the returned host and disposes it with using.
        var host = new HostProgram(cfg, "hint=1\n" + slots);
        host.Do("level", "wait 3.5");
        return host;
    }

    [Fact]
    public void ClosingOnASavedSlotPutsItsFaceOnAndOnNoSlotResetsToNeutral()
    {
        using var host = Spawned("slot2=1,4\n");
        // move 50 50 points at slot 2. The earlier face 3 and toggle 2 give way to the slot's
        // face, which shows as wheel [1,4] toggles [4].
        host.Do("face 3", "toggle 2", "toggle 4", "down Mouse2", "move 50 50");
        host.Do("up Mouse2");
        Assert.Contains("face: wheel [1,4] toggles [4]", host.Status);
        // Opening and closing with no move points at no slot, which resets the face to neutral.
        host.Do("down Mouse2", "up Mouse2");
        Assert.Contains("face: wheel [] toggles []", host.Status);
    }

    [Fact]
    public void TheSaveKeySavesTheFaceOnAnEmptySlotOnlyAndZeroForNeutral()
    {
        using var host = Spawned();
        // Wheel values and toggles are saved as one list: face 1,3 plus toggle 5 gives
        // slot1=1,3,5.
        host.Do("face 1,3", "toggle 5", "down Mouse2", "move 0 50", "down Mouse1", "up Mouse1");
        Assert.Contains("slot1=1,3,5\n", host.State);
        host.Do("face 2", "down Mouse1", "up Mouse1");
        Assert.Contains("slot1=1,3,5\n", host.State);
        // Closing on no slot first makes the face neutral, so the save on slot 5 (move down)
        // writes 0.
        host.Do("up Mouse2", "down Mouse2", "up Mouse2", "down Mouse2", "move 0 -50", "down Mouse1");
        Assert.Contains("slot5=0\n", host.State);
    }

    [Fact]
    public void HoldingTheClearKeyForClearHoldTimeEmptiesTheSlot()
    {
        using var host = Spawned("slot1=2\n");
        // The clear comes between 0.7 s and 0.85 s of hold, around the 800 that the settings test
        // expects as the default.
        host.Do("down Mouse2", "move 0 50", "down Mouse1", "wait 0.7");
        Assert.Contains("slot1=2\n", host.State);
        Assert.Contains("Slot 1 cleared", host.Do("wait 0.15"));
        Assert.Contains("slot1=\n", host.State);
    }

    [Fact]
    public void TheScreenShowsEachSlotWithItsNameAndFaceAndMarksThePickedOne()
    {
        using var host = Spawned("slot1=1,5\nslot2=0\n", "[Wheel Slots]\nSlot 1 Name = Grin\n");
        string screen = host.Do("down Mouse2", "move 0 50");
        // The picked slot is coloured and set between > and <, and the Slot 1 Name setting
        // replaces No name.
        Assert.Contains("<color=#FF8C00>> 1. Grin <</color>\n  [840,240,240,34] Happy [1], Surprised\n", screen);
        Assert.Contains("2. No name\n  [1052,328,240,34] Neutral\n", screen);
        Assert.Contains("3. No name\n  [1140,540,240,34] Empty\n", screen);
        Assert.Contains("Right Click</color> saves your face on an empty slot", screen);
    }

    [Fact]
    public void TheGamesLookReadsZeroAndItsControlsAreReservedOnlyWhileTheWheelIsOpen()
    {
        using var host = Spawned();
        // While the wheel is closed, the game's look gets the move unchanged.
        host.Do("move 7 -3");
        Assert.Contains("look 7 -3 delta 7 -3 | reserved False", host.Status);
        host.Do("down Mouse2", "move 7 -3");
        Assert.Contains("look 0 0 delta 0 0 | reserved True", host.Status);
        host.Do("up Mouse2", "move 7 -3");
        Assert.Contains("look 7 -3 delta 7 -3 | reserved False", host.Status);
    }

    [Fact]
    public void InToggleModeOnePressOpensAndTheNextCloses()
    {
        using var host = Spawned("slot3=2\n", "[Wheel]\nWheel Mode = Toggle\n");
        // In Toggle mode, press and release leave the wheel open. move 50 0 points at slot 3, and
        // the next press closes the wheel on that slot.
        host.Do("down Mouse2", "up Mouse2", "move 50 0");
        Assert.Contains("reserved True", host.Status);
        host.Do("down Mouse2");
        Assert.Contains("face: wheel [2] toggles [] | look 0 0 delta 0 0 | reserved False", host.Status);
    }

    [Fact]
    public void TheWheelDoesNotOpenWhileTheHintOrTheGamesWheelIsUp()
    {
        using (var host = new HostProgram())
        {
            host.Do("level", "wait 3.1");
            // With the hint up, the hold closes the hint instead of opening the wheel, so the look
            // still moves.
            Assert.Contains("Wheel hint closed", host.Do("down Mouse2", "wait 0.55"));
            host.Do("move 5 0");
            Assert.Contains("look 5 0 delta 5 0 | reserved False", host.Status);
        }
        using (var host = Spawned())
        {
            // down Q brings up the game's wheel first. Ours stays shut, as the look, which is not
            // zeroed, shows.
            host.Do("down Q", "down Mouse2", "move 5 0");
            Assert.Contains("look 5 0 delta 5 0 | reserved True", host.Status);
        }
    }

    [Fact]
    public void TheSamePressOfOneKeySavesButDoesNotGoOnToClear()
    {
        using var host = Spawned();
        host.Do("face 3", "down Mouse2", "move 0 50", "down Mouse1");
        // The press that saved is held a full second without clearing. Only a new press goes on to
        // clear.
        Assert.DoesNotContain("cleared", host.Do("wait 1"));
        Assert.Contains("slot1=3\n", host.State);
        Assert.Contains("Slot 1 cleared", host.Do("up Mouse1", "down Mouse1", "wait 0.85"));
    }

    [Fact]
    public void WithResetWithoutSlotOffClosingOnNoSlotOrAnEmptySlotChangesNothing()
    {
        using var host = Spawned(cfg: "[Wheel]\nReset Without Slot = false\n");
        host.Do("face 3");
        // With Reset Without Slot off, closing on no slot or on the empty slot 1 keeps face 3.
        host.Do("down Mouse2", "up Mouse2");
        Assert.Contains("face: wheel [3] toggles []", host.Status);
        host.Do("down Mouse2", "move 0 50", "up Mouse2");
        Assert.Contains("face: wheel [3] toggles []", host.Status);
    }
}
