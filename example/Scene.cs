using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's part that the host plays: a smelter with its ore switch on "add_ore", its
    /// conversions and ore queue, and the local player aiming at the switch.
    /// </summary>
    public class Scene
    {
        public readonly GameObject addOre;
        public readonly Smelter smelter;
        public readonly Player player;
        /// <summary>Physics steps per frame: 1 when the frame rate matches the physics rate.</summary>
        public int fixedSteps = 1;

        public Scene(params string[] queue)
        {
            GameObject smelterObject = new GameObject("smelter");
            smelter = smelterObject.AddComponent<Smelter>();
            smelter.m_name = "$piece_smelter";
            smelter.m_nview = smelterObject.AddComponent<ZNetView>();
            addOre = new GameObject("add_ore", smelterObject);
            smelter.m_addOreSwitch = addOre.AddComponent<Switch>();
            foreach (string metal in new[] { "Copper", "Tin", "Iron", "Silver" })
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(metal == "Iron" ? "IronScrap" : metal + "Ore"), m_to = Item(metal) });

            ZDO zdo = smelter.m_nview.GetZDO();
            for (int i = 0; i < queue.Length; i++)
                zdo.Set("item" + i, queue[i]);
            zdo.Set("queued", queue.Length);

            player = new GameObject("player").AddComponent<Player>();
            Player.m_localPlayer = player;
            player.m_hovering = addOre;
        }

        private static ItemDrop Item(string name)
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
            item.m_hoverName = name;
            return item;
        }

        /// <summary>
        /// One frame: the typed line as the player's input, then the player's FixedUpdate once per
        /// physics step, its Update and the smelter's UpdateHoverTexts. Returns the hover text, the
        /// walk flag and the emote.
        /// </summary>
        public string Frame(string line)
        {
            if (line == "sit")
                player.StartEmote("sit", false);
            else if (line == "walk")
                player.SetWalk(!player.m_walk);
            else if (line == "away")
                player.m_hovering = null;
            else if (line == "look")
                player.m_hovering = addOre;
            else
                Input.pressedKey = line;
            for (int i = 0; i < fixedSteps; i++)
                player.FixedUpdate();
            player.Update();
            Input.pressedKey = null;
            smelter.UpdateHoverTexts();
            return smelter.m_addOreSwitch.m_hoverText + "\nwalk: " + player.m_walk + ", emote: " + player.m_emote;
        }
    }
}
