/*
 * Adds a list of the queued ores to the hover text of a smelter's ore slot, and lets the player
 * switch between a grouped view and a one-line-per-item view and rotate the queue. Awake binds
 * every config entry into static fields of the patch and helper classes, and only then applies the
 * Harmony patches, because the patches read those entries without null checks. A Player.Update
 * postfix listens for optional custom hotkeys. When no valid custom key is set, prefixes on
 * SetWalk and StartEmote take over the walk-toggle and sit inputs instead. The queue is read from
 * the smelter's networked object under "queued" and "item0" to "item{n-1}", and QueueReorder
 * writes it back under the same keys.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmelterViewer
{
    [BepInPlugin("WELTEREN.SmelterViewer", "SmelterViewer", "1.0")]
    public class Mod : BaseUnityPlugin
    {
        /// <summary>
        /// Static and sharing the plugin's id string, so OnDestroy's UnpatchSelf removes only the
        /// patches applied through this id.
        /// </summary>
        private static readonly Harmony harmony = new Harmony("WELTEREN.SmelterViewer");

        private void Awake()
        {
            // The game-side toggles also flip this entry, through the sit emote prefix or the view
            // hotkey, so its stored value follows the last toggle.
            Patches.UpdateHoverTextsPatch.displayGrouped =
                Config.Bind<bool>("Features", "Display Grouped", false, "Whether or not to display the ores grouped or non-grouped. Can be changed at runtime.");

            // An empty string means no custom key, so the sit emote and walk toggle drive the view
            // and reorder actions instead.
            Patches.UpdatePatch.viewHotkey = Config.Bind<string>("Features", "View Hotkey", "", "Custom hotkey for changing the view type from grouped to list.");
            Patches.UpdatePatch.sortHotkey = Config.Bind<string>("Features", "Sort Hotkey", "", "Custom hotkey for reordering the ore queue.");

            // Inserted as the number in a rich-text size tag around each queue line.
            Patches.UpdateHoverTextsPatch.textSize =
                Config.Bind<int>("Adjustments", "Text Size", 16, "Text size for the ore list. By default, slightly smaller than the normal hover text.");

            // Pipe-separated "name=color" pairs. getOreColor parses this text again on every call,
            // so edits made while the game runs take effect.
            Utils.OreColor.oreColors = Config.Bind<string>("Adjustments", "Ore Colors", "CopperOre=#c46440|TinOre=#9cacc8|IronScrap=#7f7286|SilverOre=#c0d2d4",
                "List of internal ore names mapped to hex color codes. Additions here can support custom ores if your game has any. Anything not listed here defautls to yellow.");

            harmony.PatchAll();
        }

        private void OnDestroy()
        {
            Config.Save();
            harmony.UnpatchSelf();
        }
    }

    namespace Utils
    {
        public static class OreColor
        {
            public static BepInEx.Configuration.ConfigEntry<string> oreColors;

            /// <summary>
            /// Splits the setting on each call and returns the colour of the first entry whose name
            /// matches exactly and case-sensitively. Pairs that don't split into exactly two parts
            /// are skipped. For example, "TinOre" gives "#9cacc8", and an unlisted name gives the
            /// rich-text colour name "yellow".
            /// </summary>
            public static string getOreColor(string s)
            {
                string[] colors = oreColors.Value.Split('|');
                foreach (string color in colors)
                {
                    string[] kvp = color.Split('=');
                    if (kvp.Length == 2 && kvp[0].Equals(s))
                        return kvp[1];
                }
                return "yellow";

            }
        }

        public static class QueueReorder
        {
            /// <summary>
            /// Moves the first ore type to the back and packs equal ores together. For example,
            /// [Copper, Tin, Copper, Iron] has the unique order [Copper, Tin, Iron], which rotates
            /// to [Tin, Iron, Copper] and is written back as [Tin, Iron, Copper, Copper].
            /// </summary>
            public static void reorder(Smelter smelter)
            {
                // A count of zero or less leaves the smelter untouched.
                int queued = smelter.m_nview.GetZDO().GetInt("queued", 0);
                if (queued > 0)
                {
                    // grab the queue items
                    string[] ore_queue = new string[queued];
                    for (int i = 0; i < queued; i++) 
                    {
                        ore_queue[i] = smelter.m_nview.GetZDO().GetString("item" + i.ToString(), "");
                        // An empty string means an item key is missing. Returning here, before any
                        // write, leaves the stored queue unchanged.
                        if (ore_queue[i].Length == 0)
                        {
                            UnityEngine.Debug.Log("SmelterViewer: Error retrieving ore queue, aboring reorder.");
                            return;
                        }
                    }

                    // logically group the items together
                    List<string> group_queue = new List<string>();
                    foreach (string ore in ore_queue)
                    {
                        // A linear scan that keeps the ores in first-seen order, which decides the
                        // group order after the rotation.
                        if (!group_queue.Exists(delegate (string oreName) { return oreName.Equals(ore); }))
                        {
                            group_queue.Add(ore);
                            UnityEngine.Debug.Log("Unique ore: " + ore);
                        }
                    }

                    // move the first group to the end
                    string firstOre = group_queue.ElementAt(0);
                    // With only one ore type, the rotation changes nothing and the same values are
                    // written back.
                    group_queue.RemoveAt(0);
                    group_queue.Add(firstOre);

                    // reset the zdo
                    string[] sorted_queue = new string[queued];
                    int j = 0;
                    foreach (string uniqueOre in group_queue)
                    {
                        // Counts come from the original array, so each item is placed exactly once
                        // in its group.
                        int count = ore_queue.Count(delegate (string oreName) { return oreName.Equals(uniqueOre); });
                        for (int c = 0; c < count; c++)
                        {
                            sorted_queue[j] = uniqueOre;
                            j++;
                        }
                    }

                    // The counts over the unique ores should add up to the queue length. Checking
                    // this before writing keeps a partial queue from being stored.
                    if (j != queued) {
                        UnityEngine.Debug.Log("SmelterViewer: Error sorting ore queue, aboring reorder.");
                        return;
                    }

                    // Only the item keys are rewritten. "queued" stays valid because the number of
                    // items doesn't change.
                    for (int z = 0; z < queued; z++)
                        smelter.m_nview.GetZDO().Set("item" + z.ToString(), sorted_queue[z]);
                }
            }
        }
    }

    namespace Patches
    {
        /// <summary>
        /// Runs after each Player.Update, so the hotkeys are polled every frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class UpdatePatch
        {
            public static BepInEx.Configuration.ConfigEntry<string> viewHotkey;
            public static BepInEx.Configuration.ConfigEntry<string> sortHotkey;
            /// <summary>
            /// Set once Unity rejects the key name and never cleared afterwards. While set, the
            /// custom key is ignored, the sit and walk prefixes take over again, and the hover text
            /// shows the default binding.
            /// </summary>
            public static bool viewInvalid = false;
            public static bool sortInvalid = false;

            public static void Postfix(Player __instance)
            {
                // listen for the view press
                if (viewHotkey.Value.Length > 0 && !viewInvalid)
                {
                    bool pressed = false;
                    try
                    {
                        // ToLower lets users write "F" for Unity's lowercase key name. An unknown
                        // name throws ArgumentException, which trips the invalid flag.
                        pressed = Input.GetKeyDown(viewHotkey.Value.ToLower());
                    }
                    catch (System.ArgumentException ex)
                    {
                        UnityEngine.Debug.Log("SmelterViewer ERROR! Invalid view key bound: " + ex.Message);
                        viewInvalid = true;
                    }

                    // Update runs for every Player, so only the local player's press acts.
                    if (pressed && __instance == Player.m_localPlayer)
                    {
                        // Acts only while the local player hovers the object named "add_ore", the
                        // smelter's ore slot.
                        if (__instance.m_hovering != null && __instance.m_hovering.name.Equals("add_ore"))
                        {
                            // switch between both views
                            Patches.UpdateHoverTextsPatch.displayGrouped.Value = !Patches.UpdateHoverTextsPatch.displayGrouped.Value;
                        }
                    }
                }

                // listen for the sort press
                if (sortHotkey.Value.Length > 0 && !sortInvalid)
                {
                    bool pressed = false;
                    try
                    {
                        // Same lowercase key-name handling as the view key, with its own invalid
                        // flag.
                        pressed = Input.GetKeyDown(sortHotkey.Value.ToLower());
                    }
                    catch (System.ArgumentException ex)
                    {
                        UnityEngine.Debug.Log("SmelterViewer ERROR! Invalid sort key bound: " + ex.Message);
                        sortInvalid = true;
                    }

                    if (pressed && __instance == Player.m_localPlayer)
                    {
                        if (__instance.m_hovering != null && __instance.m_hovering.name.Equals("add_ore"))
                        {
                            // sort through the smelter queue
                            Smelter smelter = __instance.m_hovering.GetComponentInParent<Smelter>();
                            // GetComponentInParent searches the hovered object and its ancestors.
                            // With no smelter found, the press is ignored.
                            if (smelter != null)
                            {
                                Utils.QueueReorder.reorder(smelter);
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetWalk))]
        public static class SetWalkPatch
        {
            /// <summary>
            /// Takes over the walk toggle as the reorder action only when no valid custom sort key
            /// exists. Returning true lets the original SetWalk run.
            /// </summary>
            public static bool Prefix(Character __instance)
            {
                // override if we're using a custom control
                if (UpdatePatch.sortHotkey.Value.Length > 0 && !UpdatePatch.sortInvalid)
                    return true;

                if (__instance == Player.m_localPlayer)
                {
                    // The cast can't give null here, because the instance equals the local player.
                    Player player = __instance as Player;
                    if (player.m_hovering != null && player.m_hovering.name.Equals("add_ore"))
                    {
                        // sort through the smelter queue
                        Smelter smelter = player.m_hovering.GetComponentInParent<Smelter>();
                        if (smelter != null)
                        {
                            Utils.QueueReorder.reorder(smelter);
                            // Returning false skips SetWalk, so reordering doesn't also toggle
                            // walking.
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StartEmote))]
        public static class StartEmotePatch
        {
            /// <summary>
            /// Only a lasting (non-oneshot) "sit" emote toggles the view, and only when no valid
            /// custom view key exists. Returning false cancels the sit.
            /// </summary>
            public static bool Prefix(Player __instance, string emote, bool oneshot)
            {
                // override if we're using a custom control
                if (UpdatePatch.viewHotkey.Value.Length > 0 && !UpdatePatch.viewInvalid)
                    return true;

                // Besides needing "sit", the press must come from the local player hovering the
                // ore slot, as for the hotkeys.
                if (__instance == Player.m_localPlayer && emote.Equals("sit") && !oneshot)
                {
                    if (__instance.m_hovering != null && __instance.m_hovering.name.Equals("add_ore"))
                    {
                        // switch between both views
                        Patches.UpdateHoverTextsPatch.displayGrouped.Value = !Patches.UpdateHoverTextsPatch.displayGrouped.Value;
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateHoverTexts))]
        public static class UpdateHoverTextsPatch
        {
            public static BepInEx.Configuration.ConfigEntry<int> textSize;
            public static BepInEx.Configuration.ConfigEntry<bool> displayGrouped;

            /// <summary>
            /// Appends the key hints and the queue listing to the ore slot's hover text after the
            /// game's own update.
            /// </summary>
            public static void Postfix(Smelter __instance) {
                // Only pieces named "$piece_smelter" are changed. Other objects using the Smelter
                // class keep their normal text.
                if (__instance.m_name.Equals("$piece_smelter")) {
                    int queued = __instance.m_nview.GetZDO().GetInt("queued", 0);
                    // The defaults name the sit and walk-toggle bindings that the prefixes use as
                    // fallback controls.
                    string viewKey = "$KEY_Sit";
                    string sortKey = "$KEY_ToggleWalk";
                    if (UpdatePatch.viewHotkey.Value.Length > 0 && !UpdatePatch.viewInvalid)
                        viewKey = UpdatePatch.viewHotkey.Value.ToUpper();
                    if (UpdatePatch.sortHotkey.Value.Length > 0 && !UpdatePatch.sortInvalid)
                        sortKey = UpdatePatch.sortHotkey.Value.ToUpper();

                    // With an empty queue, nothing is appended, not even the key hints.
                    if (queued > 0)
                    {
                        // setup the hover text items
                        Switch hoverTextItem = __instance.m_addOreSwitch;
                        hoverTextItem.m_hoverText += "/ [<color=yellow><b>" + viewKey + "</b></color>] ";
                        // The label names the view the key will switch to, so the grouped view
                        // offers "List View".
                        if (displayGrouped.Value)
                            hoverTextItem.m_hoverText += "List View";
                        else
                            hoverTextItem.m_hoverText += "Group View";

                        hoverTextItem.m_hoverText += " / [<color=yellow><b>" + sortKey + "</b></color>] Reorder";

                        // handle grouped or non grouped data
                        if (displayGrouped.Value)
                        {
                            // Groups consecutive equal items only: [Copper, Copper, Tin, Copper]
                            // shows Copper x 2, Tin x 1, then Copper x 1 again. The empty string
                            // marks that no group has started yet.
                            string currentOre = "";
                            int count = 0;

                            string hoverName = "";

                            // go through the ore queue, starting from the first one (index 0) and go to the last (index queued-1)
                            for (int i = 0; i < queued; i++)
                            {
                                string ore = __instance.m_nview.GetZDO().GetString("item" + i.ToString(), "");
                                if (currentOre.Equals(""))
                                {
                                    // start the grouping
                                    currentOre = ore;
                                    count = 1;
                                }
                                else if (currentOre.Equals(ore))
                                {
                                    // increment the group
                                    count += 1;
                                }
                                else
                                {
                                    // new ore type, start a new grouping. First, add the old string into the textbox
                                    hoverName = currentOre;
                                    // Shows the name of the product this ore converts into. If no
                                    // conversion's source name matches, the internal ore name is
                                    // shown as is.
                                    foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
                                    {
                                        if (conversion.m_from.gameObject.name.Equals(currentOre))
                                        {
                                            hoverName = conversion.m_to.GetHoverName();
                                            break;
                                        }
                                    }

                                    // Writes the finished group, coloured by its internal ore
                                    // name, before the new ore starts its own group.
                                    hoverTextItem.m_hoverText += "\n<size=" + textSize.Value.ToString() + "><color=" + Utils.OreColor.getOreColor(currentOre) + ">" + hoverName + "</color><b> x " + count.ToString() + "</b></size>";
                                    // reset the grouping
                                    currentOre = ore;
                                    count = 1;
                                }
                            }
                            // finish off the last grouping
                            hoverName = currentOre;
                            foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
                            {
                                if (conversion.m_from.gameObject.name.Equals(currentOre))
                                {
                                    hoverName = conversion.m_to.GetHoverName();
                                    break;
                                }
                            }
                            hoverTextItem.m_hoverText += "\n<size=" + textSize.Value.ToString() + "><color=" + Utils.OreColor.getOreColor(currentOre) + ">" + hoverName + "</color><b> x " + count.ToString() + "</b></size>";
                        }
                        else
                        {
                            // just raw dump all of the ores
                            for (int i = 0; i < queued; i++)
                            {
                                // List view: one line per queued item, with the same name lookup
                                // as the grouped view.
                                string ore = __instance.m_nview.GetZDO().GetString("item" + i.ToString(), "");
                                string hoverName = ore;
                                foreach (Smelter.ItemConversion conversion in __instance.m_conversion)
                                {
                                    if (conversion.m_from.gameObject.name.Equals(ore))
                                    {
                                        hoverName = conversion.m_to.GetHoverName();
                                        break;
                                    }
                                }

                                // Index 0 is labelled "Next:" and later items get a 1-based
                                // position, so index 1 shows "2:".
                                if (i == 0)
                                    hoverTextItem.m_hoverText += "\n<size=" + textSize.Value.ToString() + "><b>Next: </b><color=" + Utils.OreColor.getOreColor(ore) + ">" + hoverName + "</color></size>";
                                else
                                {
                                    hoverTextItem.m_hoverText += "\n<size=" + textSize.Value.ToString() + "><b>" + (i+1).ToString() + ": </b><color=" + Utils.OreColor.getOreColor(ore) + ">" + hoverName + "</color></size>";
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
