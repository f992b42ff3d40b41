// Stand-in for the game's own classes that the mod reads and patches. The patched methods are
// public and NoInlining, so that Harmony's patches hold under the JIT.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_walk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public GameObject m_hovering;
    public string m_emote = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote, bool oneshot)
    {
        m_emote = emote;
    }
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "";
    public ZNetView m_nview;
    public Switch m_addOreSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>Sets the ore switch's hover text afresh: the piece's name, the queued count and the use key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHoverTexts()
    {
        int queued = m_nview.GetZDO().GetInt("queued", 0);
        m_addOreSwitch.m_hoverText = m_name + " (" + queued + " queued)\n[<color=yellow><b>$KEY_Use</b></color>] Add ore ";
    }
}

public class Switch : MonoBehaviour
{
    public string m_hoverText = "";
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>The item's shown name, given by whoever makes the item.</summary>
    public string m_hoverName = "";

    public string GetHoverName()
    {
        return m_hoverName;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

/// <summary>A networked object's saved values.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public int GetInt(string name, int defaultValue)
    {
        return values.TryGetValue(name, out object value) && value is int i ? i : defaultValue;
    }

    public string GetString(string name, string defaultValue)
    {
        return values.TryGetValue(name, out object value) && value is string s ? s : defaultValue;
    }

    public void Set(string name, int value)
    {
        values[name] = value;
    }

    public void Set(string name, string value)
    {
        values[name] = value;
    }
}
