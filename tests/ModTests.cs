/*
 * Drives the smelter-viewer mod end to end through Scene: each test starts with no config folder,
 * optionally writes config lines, loads the mod, types lines as frames and checks the returned
 * hover text, the queue order held in the ZDO, the walk flag and the emote. Dispose unloads the
 * mod after every test, so no patch outlives its test.
 */
using System;
using System.IO;
using Example;
using SmelterViewer.Patches;
using UnityEngine;
using Xunit;

// The mod is loaded as its host does, on a GameObject, and ends with Object.Destroy. Patches and
// settings are process-wide, so the tests run one at a time in this one class.
public class ModTests : IDisposable
{
    /// <summary>
    /// The same path that BaseUnityPlugin builds from the plug-in's GUID, relative to the current
    /// folder, so tests can seed the file before loading and read it back after unloading.
    /// </summary>
    private static readonly string cfg = Path.Combine("BepInEx", "config", "WELTEREN.SmelterViewer.cfg");
    private SmelterViewer.Mod mod;

    /// <summary>
    /// xUnit builds a fresh instance per test, so this runs before each one: deleting the folder
    /// makes the mod start from its defaults, and the two UpdatePatch flags are static, so a value
    /// left by an earlier test would carry into the next.
    /// </summary>
    public ModTests()
    {
        if (Directory.Exists("BepInEx"))
            Directory.Delete("BepInEx", true);
        UpdatePatch.viewInvalid = UpdatePatch.sortInvalid = false;
    }

    public void Dispose()
    {
        Unload();
    }

    /// <summary>
    /// The lines must be on disk before AddComponent, since the ConfigFile reads its file once,
    /// when the plug-in is constructed.
    /// </summary>
    private void Load(params string[] cfgLines)
    {
        if (cfgLines.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllLines(cfg, cfgLines);
        }
        mod = new GameObject("BepInEx_Manager").AddComponent<SmelterViewer.Mod>();
    }

    /// <summary>
    /// Setting mod to null lets Dispose run after an explicit Unload without destroying the same
    /// component twice.
    /// </summary>
    private void Unload()
    {
        if (mod != null)
            UnityEngine.Object.Destroy(mod);
        mod = null;
    }

    /// <summary>
    /// Reads the count under "queued" and then item0 up to item(count-1); a missing slot reads as
    /// "".
    /// </summary>
    private static string[] Queue(Scene scene)
    {
        ZDO zdo = scene.smelter.m_nview.GetZDO();
        string[] queue = new string[zdo.GetInt("queued", 0)];
        for (int i = 0; i < queue.Length; i++)
            queue[i] = zdo.GetString("item" + i, "");
        return queue;
    }

    /// <summary>
    /// {0} names the view that sit would switch to: "Group View" while the list is shown, "List
    /// View" while grouped.
    /// </summary>
    private const string Hints = "Add ore / [<color=yellow><b>$KEY_Sit</b></color>] {0} / [<color=yellow><b>$KEY_ToggleWalk</b></color>] Reorder\n";

    [Fact]
    public void ListViewShowsEachSlotInItsOreColor()
    {
        Load();
        // IronScrap shows as Iron because the conversion's target name is used; the first slot is
        // labelled "Next" and the rest by position.
        Scene scene = new Scene("CopperOre", "TinOre", "CopperOre", "IronScrap");
        Assert.EndsWith(string.Format(Hints, "Group View")
            + "<size=16><b>Next: </b><color=#c46440>Copper</color></size>\n"
            + "<size=16><b>2: </b><color=#9cacc8>Tin</color></size>\n"
            + "<size=16><b>3: </b><color=#c46440>Copper</color></size>\n"
            + "<size=16><b>4: </b><color=#7f7286>Iron</color></size>\nwalk: False, emote: ", scene.Frame("look"));
    }

    [Fact]
    public void GroupedViewCountsConsecutiveRuns()
    {
        // Only adjacent equal ores merge: Copper, Copper, Tin, Copper gives Copper x 2, Tin x 1,
        // Copper x 1, not Copper x 3.
        Load("[Features]", "Display Grouped = true");
        Scene scene = new Scene("CopperOre", "CopperOre", "TinOre", "CopperOre");
        Assert.EndsWith(string.Format(Hints, "List View")
            + "<size=16><color=#c46440>Copper</color><b> x 2</b></size>\n"
            + "<size=16><color=#9cacc8>Tin</color><b> x 1</b></size>\n"
            + "<size=16><color=#c46440>Copper</color><b> x 1</b></size>\nwalk: False, emote: ", scene.Frame("look"));
    }

    [Fact]
    public void SitWhileAimingAtTheOreSwitchTogglesTheViewInsteadOfSitting()
    {
        Load();
        Scene scene = new Scene("CopperOre", "CopperOre");
        Assert.Contains("List View / [<color=yellow><b>$KEY_ToggleWalk</b></color>] Reorder\n<size=16><color=#c46440>Copper</color><b> x 2</b>", scene.Frame("sit"));
        Assert.Equal("", scene.player.m_emote);
    }

    [Fact]
    public void WalkWhileAimingAtTheOreSwitchReordersTheQueueAndKeepsTheWalkFlag()
    {
        Load();
        Scene scene = new Scene("CopperOre", "TinOre", "CopperOre", "IronScrap");
        scene.Frame("walk");
        // Copper, Tin, Copper, IronScrap becomes Tin, IronScrap, Copper, Copper, and the player's
        // walk flag stays False because the toggle never reaches it.
        Assert.Equal(new[] { "TinOre", "IronScrap", "CopperOre", "CopperOre" }, Queue(scene));
        Assert.False(scene.player.m_walk);
    }

    [Fact]
    public void CustomHotkeysToggleAndReorderAndLetSitAndWalkThrough()
    {
        Load("[Features]", "View Hotkey = v", "Sort Hotkey = r");
        Scene scene = new Scene("CopperOre", "TinOre", "CopperOre");
        // Custom keys show uppercased in the hints; after v the view is grouped, and the later sit
        // and walk reach the player while the view stays grouped.
        Assert.Contains("[<color=yellow><b>V</b></color>] List View / [<color=yellow><b>R</b></color>] Reorder", scene.Frame("v"));
        scene.Frame("r");
        Assert.Equal(new[] { "TinOre", "CopperOre", "CopperOre" }, Queue(scene));
        Assert.EndsWith("x 2</b></size>\nwalk: True, emote: sit", scene.Frame("sit") + scene.Frame("walk"));
        // One press toggles once, whether the frame runs two physics steps or none.
        scene.fixedSteps = 2;
        // "Group View" in the hint means the list view is back; the next press with no physics
        // step switches to grouped again.
        Assert.Contains("Group View", scene.Frame("v"));
        scene.fixedSteps = 0;
        Assert.Contains("List View", scene.Frame("v"));
    }

    [Fact]
    public void SettingsAreSavedEditedInTheFileAndKeptAcrossLoads()
    {
        Load();
        Unload();
        string saved = File.ReadAllText(cfg);
        Assert.Contains("# Whether or not to display the ores grouped or non-grouped. Can be changed at runtime.\nDisplay Grouped = false\n", saved);
        Assert.Contains("# Custom hotkey for changing the view type from grouped to list.\nView Hotkey = \n", saved);
        Assert.Contains("# Custom hotkey for reordering the ore queue.\nSort Hotkey = \n", saved);
        Assert.Contains("# Text size for the ore list. By default, slightly smaller than the normal hover text.\nText Size = 16\n", saved);
        Assert.Contains("\nOre Colors = CopperOre=#c46440|TinOre=#9cacc8|IronScrap=#7f7286|SilverOre=#c0d2d4\n", saved);

        // Text size 20 and Copper dropped from the colour map: the reloaded mod draws Copper at
        // size 20 in yellow, the fallback colour.
        File.WriteAllText(cfg, saved.Replace("Text Size = 16", "Text Size = 20").Replace("Ore Colors = CopperOre=#c46440|", "Ore Colors = "));
        Load();
        Scene scene = new Scene("CopperOre");
        Assert.Contains("<size=20><b>Next: </b><color=yellow>Copper</color>", scene.Frame("look"));
        // The grouped view chosen here must survive the Unload and Load below, which the file's
        // Display Grouped = true confirms.
        scene.Frame("sit");
        Unload();
        Load();
        Assert.Contains("Reorder\n<size=20><color=yellow>Copper</color><b> x 1", scene.Frame("look"));
        Assert.Contains("Display Grouped = true", File.ReadAllText(cfg));
    }

    [Fact]
    public void AnotherPieceAndAnEmptyQueueKeepThePlainText()
    {
        Load();
        Scene empty = new Scene();
        // An empty queue, and a piece with another name even with one ore queued, leave the game's
        // own text untouched.
        Assert.StartsWith("$piece_smelter (0 queued)\n[<color=yellow><b>$KEY_Use</b></color>] Add ore \nwalk", empty.Frame("look"));
        Scene kiln = new Scene("CopperOre");
        kiln.smelter.m_name = "$piece_charcoalkiln";
        Assert.StartsWith("$piece_charcoalkiln (1 queued)\n[<color=yellow><b>$KEY_Use</b></color>] Add ore \nwalk", kiln.Frame("look"));
    }

    [Fact]
    public void AnOreThatNoConversionTakesShowsItsOwnNameInYellow()
    {
        Load();
        // Wood matches no conversion's source, so its own name is shown in yellow in both the list
        // and the grouped view.
        Scene scene = new Scene("Wood", "CopperOre");
        Assert.Contains("<b>Next: </b><color=yellow>Wood</color>", scene.Frame("look"));
        Assert.Contains("<color=yellow>Wood</color><b> x 1", scene.Frame("sit"));
    }

    [Fact]
    public void AnEmptyQueueSlotAbortsTheReorderWithTheZdoUntouched()
    {
        Load();
        Scene scene = new Scene("CopperOre", "TinOre", "CopperOre");
        // With slot 1 empty, walk must leave all three slots exactly as they were.
        scene.smelter.m_nview.GetZDO().Set("item1", "");
        scene.Frame("walk");
        Assert.Equal(new[] { "CopperOre", "", "CopperOre" }, Queue(scene));
    }

    [Fact]
    public void AnUnknownHotkeyIsLoggedAndSitAndWalkTakeOverAgain()
    {
        // Input.GetKeyDown throws for names outside its key pattern; Debug.Log writes to Console,
        // so the log is captured here and the console restored even if the frame throws.
        Load("[Features]", "View Hotkey = foo", "Sort Hotkey = bar");
        Scene scene = new Scene("CopperOre", "TinOre");
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            scene.Frame("look");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Invalid view key bound", log.ToString());
        Assert.Contains("Invalid sort key bound", log.ToString());
        // With both custom keys rejected, sit again toggles the view and walk again reorders
        // Copper, Tin into Tin, Copper, while the emote stays empty.
        Assert.Contains("[<color=yellow><b>$KEY_Sit</b></color>] List View", scene.Frame("sit"));
        scene.Frame("walk");
        Assert.Equal(new[] { "TinOre", "CopperOre" }, Queue(scene));
        Assert.Equal("", scene.player.m_emote);
    }

    [Fact]
    public void SitAndWalkByAnotherPlayerOrAimingElsewherePassThrough()
    {
        Load();
        Scene scene = new Scene("CopperOre", "TinOre");
        Player other = new GameObject("other").AddComponent<Player>();
        other.m_hovering = scene.addOre;
        other.StartEmote("sit", false);
        other.SetWalk(true);
        scene.player.StartEmote("sit", true);
        scene.Frame("away");
        // Aiming away, sit and walk reach the local player unchanged and the view stays as a list.
        Assert.EndsWith("Group View / [<color=yellow><b>$KEY_ToggleWalk</b></color>] Reorder\n<size=16><b>Next: </b><color=#c46440>Copper</color></size>\n"
            + "<size=16><b>2: </b><color=#9cacc8>Tin</color></size>\nwalk: True, emote: sit", scene.Frame("sit") + scene.Frame("walk"));
        Assert.Equal("sit", other.m_emote);
        Assert.True(other.m_walk);
    }

    [Fact]
    public void HotkeysByAnotherPlayerOrAimingElsewhereChangeNothing()
    {
        Load("[Features]", "View Hotkey = v", "Sort Hotkey = r");
        Scene scene = new Scene("CopperOre", "TinOre");
        Player other = new GameObject("other").AddComponent<Player>();
        other.m_hovering = scene.addOre;
        foreach (string key in new[] { "v", "r" })
        {
            // pressedKey is still r after the loop, so the away frame's Update sees r too, while
            // the local player aims elsewhere.
            Input.pressedKey = key;
            other.Update();
        }
        scene.Frame("away");
        scene.Frame("v");
        Assert.Contains("Group View", scene.Frame("r"));
        Assert.Equal(new[] { "CopperOre", "TinOre" }, Queue(scene));
    }

    [Fact]
    public void AfterDestroyTheGameRunsUnpatched()
    {
        Load();
        Unload();
        Scene scene = new Scene("CopperOre", "TinOre");
        scene.Frame("sit");
        // Once destroyed, the mod leaves sit and walk to the player and the game's plain hover
        // text.
        Assert.Equal("$piece_smelter (2 queued)\n[<color=yellow><b>$KEY_Use</b></color>] Add ore \nwalk: True, emote: sit", scene.Frame("walk"));
        Assert.Equal(new[] { "CopperOre", "TinOre" }, Queue(scene));
    }
}
