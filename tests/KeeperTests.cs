/*
 * Jobs 1 to 4 and 10: loading, the settings file, remembering and restoring the face, and the
 * first hint, each through the host program, then the rules they rest on.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ExpressionSaver.Tests;

/// <summary>
/// Each test starts the host in a new temporary folder, seeding the state or settings file when
/// given, and drives it with commands such as level, wait, face, toggle, down, up and click. Tests
/// check the printed text, the status line or the files on disk. A restart is a second host started
/// on the first host's folder after it quit, so only what reached the state file carries over.
/// </summary>
public class KeeperTests
{
    [Fact]
    public void LoadReadsTheStateAndWritesEverySetting()
    {
        using var host = new HostProgram(state: "wheel=1,3\nkeys=2\n");
        Assert.Contains("[Info   :ExpressionSaver] ExpressionSaver loaded. Saved: wheel [1,3], keys [2]", host.Do("wait 0.1"));
        // Counts setting lines and skips those beginning with #. No settings file was given, yet
        // all 17 settings must be written.
        Assert.Equal(17, host.Cfg.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }

    [Fact]
    public void SettingsFromTheFileAreUsedAndValuesOutsideTheirRangeRefused()
    {
        // Sensitivity 5, Clear Hold Time 75 and Save Key Space are expected to be refused and
        // replaced. Open Key MouseBack is kept and named in the hint.
        using var host = new HostProgram(cfg: "[Wheel]\nOpen Key = MouseBack\nWheel Mode = Toggle\nSensitivity = 5\nClear Hold Time = 75\nSave Key = Space\n");
        Assert.Contains("Press <color=#FF8C00>MOUSE BACK</color> to open", host.Do("level", "wait 3.1"));
        Assert.Contains("Open Key = MouseBack", host.Cfg);
        // The trailing newline pins the whole value, so a longer number such as 1.5 would not
        // match.
        Assert.Contains("Sensitivity = 1\n", host.Cfg);
        Assert.Contains("Clear Hold Time = 800\n", host.Cfg);
        Assert.Contains("Save Key = MouseRight\n", host.Cfg);
    }

    [Fact]
    public void AChangeIsSavedASecondAfterItAndOnQuit()
    {
        using var host = new HostProgram();
        // After 0.5 s the change is not yet on disk. The one-second wait below brings it to 1.5 s,
        // past the save delay.
        host.Do("level", "wait 3.5", "face 1,3", "toggle 2", "wait 0.5");
        Assert.DoesNotContain("wheel=1,3", host.State);
        host.Do("wait 1");
        Assert.Contains("wheel=1,3\nkeys=2\n", host.State);
        host.Do("face 4", "wait 0.3");
        // Only 0.3 s has passed since face 4, so finding it after Quit shows that quitting writes
        // the state without waiting for the delay.
        host.Quit();
        Assert.Contains("wheel=4\n", host.State);
    }

    [Fact]
    public void ARestartPutsTheSavedFaceOnASecondAfterTheLevel()
    {
        using var first = new HostProgram();
        first.Do("level", "wait 3.5", "face 1,3", "toggle 2", "wait 2");
        first.Quit();
        using var host = new HostProgram(dir: first.Dir);
        // At 2.5 s after the level the face is still neutral, and one more second brings the
        // restore. The saved keys show up as the status line's toggles.
        host.Do("level", "wait 2.5");
        Assert.Contains("face: wheel [] toggles []", host.Status);
        Assert.Contains("Expression restored: wheel [1,3], keys [2]", host.Do("wait 1"));
        Assert.Contains("face: wheel [1,3] toggles [2]", host.Status);
    }

    [Fact]
    public void TheRestoreWaitsForAGeneratedLevelThatIsNotTheMenu()
    {
        using var host = new HostProgram(state: "wheel=2\nkeys=\n");
        // Four seconds after a menu load the saved wheel=2 is still not on.
        host.Do("menu", "wait 4");
        Assert.Contains("face: wheel [] toggles []", host.Status);
        // Without the wait for the generator this avatar would be restored 1.25 s after the load.
        host.Do("level", "wait 1.9");
        Assert.Contains("face: wheel [] toggles []", host.Status);
        host.Do("wait 1.6");
        Assert.Contains("face: wheel [2] toggles []", host.Status);
    }

    [Fact]
    public void AnEmptySaveOrSaveExpressionOffLeavesTheGamesFace()
    {
        using (var host = new HostProgram())
        {
            // With nothing saved, face 5, set right after the level, is still on after 4 s.
            host.Do("level", "face 5", "wait 4");
            Assert.Contains("face: wheel [5] toggles []", host.Status);
        }
        using (var off = new HostProgram(cfg: "[General]\nSave Expression = false\n", state: "wheel=2\nkeys=1\n"))
        {
            // With Save Expression off, wheel=2 is not restored, and the later face 3 does not
            // replace it in the file, even on Quit.
            off.Do("level", "wait 4");
            Assert.Contains("face: wheel [] toggles []", off.Status);
            off.Do("face 3", "wait 2");
            off.Quit();
            Assert.Contains("wheel=2\n", off.State);
        }
    }

    [Fact]
    public void SavedExpressionLoadSkipsJunkNumbersAndBadSlotLines()
    {
        // slot9, slotX and slot0 fill no slot, and x and -2 are dropped from the wheel list,
        // leaving [1,3].
        using var host = new HostProgram(state: "slot9=1\nslotX=1\nslot0=5\nwheel=1,x,-2,3\nkeys=\nhint=1\nslot3=2,4\n");
        Assert.Contains("Saved: wheel [1,3], keys []", host.Do("level", "wait 3.5"));
        string wheel = host.Do("down Mouse2");
        Assert.DoesNotContain("to close this message", wheel);
        // Seven Empty labels mean slot 3 is the only filled slot.
        Assert.Contains("3. No name\n  [1140,540,240,34] Angry [2], Suspicious [4]", wheel);
        Assert.Equal(7, Regex.Matches(wheel, @"\] Empty").Count);
    }

    [Fact]
    public void TheHintShowsOnceAndAHoldOfTheOpenKeyClosesItForGood()
    {
        using var first = new HostProgram();
        Assert.DoesNotContain("to close this message", first.Do("level", "wait 2.9"));
        Assert.Contains("Hold <color=#FF8C00>WHEEL CLICK</color> to close this message", first.Do("wait 0.2"));
        // A 0.55 s hold closes the hint and stores hint=1, which keeps the hint away after the
        // restart.
        Assert.Contains("Wheel hint closed", first.Do("down Mouse2", "wait 0.55"));
        Assert.Contains("hint=1", first.State);
        first.Quit();
        using var host = new HostProgram(dir: first.Dir);
        Assert.DoesNotContain("to close this message", host.Do("level", "wait 4"));
    }

    [Fact]
    public void TheHintHoldStartsOverWhenLetGoAndOkOrEnableWheelOffAlsoKeepItAway()
    {
        using (var host = new HostProgram())
        {
            // The first 0.3 s hold is let go, so the new press needs its own full hold: 0.3 s is
            // not enough, but 0.3 s plus 0.25 s is.
            host.Do("level", "wait 3.1", "down Mouse2", "wait 0.3", "up Mouse2", "down Mouse2");
            Assert.DoesNotContain("Wheel hint closed", host.Do("wait 0.3"));
            Assert.Contains("Wheel hint closed", host.Do("wait 0.25"));
        }
        using (var host = new HostProgram())
        {
            // The first two bracketed numbers of the OK label are used as the click point.
            Match ok = Regex.Match(host.Do("level", "wait 3.1"), @"\[(\d+),(\d+),\d+,\d+\] OK");
            Assert.Contains("Wheel hint closed", host.Do($"click {ok.Groups[1].Value} {ok.Groups[2].Value}"));
            Assert.Contains("hint=1", host.State);
        }
        using (var off = new HostProgram(cfg: "[General]\nEnable Wheel = false\n"))
            Assert.DoesNotContain("to close this message", off.Do("level", "wait 4"));
    }
}
