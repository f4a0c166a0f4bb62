/*
 * Stand-in for the game's puzzle pieces: Door (a networked door whose state, 0 closed or +-1 open
 * towards a side, the owner toggles on use), Switch (a lever that hands its use to a callback) and
 * ItemStand (a networked stand holding one item, kept on its ZDO by prefab name).
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour
{
    internal ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    /// <summary>Opens away from the user, or closes an open door.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        bool forward = Vector3.Dot(transform.rotation * Vector3.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) != 0 ? 0 : forward ? 1 : -1);
    }
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
}

public class ItemStand : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Prefab name of the attached item, or "" when empty.</summary>
    public string GetAttachedItem() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item) : "";

    /// <summary>Puts an item (by prefab name; "" takes it off) on the stand, as a player's use does (host driver).</summary>
    public void SetAttachedItem(string prefabName)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_item, prefabName ?? "");
    }
}
