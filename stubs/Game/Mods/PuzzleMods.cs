/*
 * Stand-ins for the two puzzle-site mods' triggers: the catacomb altar (an offering taken from the
 * user opens the secret door) and the ruin lever puzzle (the lever opens the door once every item
 * stand holds an item). Each trigger's stands are its own child stands unless set otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Forbidden_Catacombs
{
    public class AltarDoor : MonoBehaviour
    {
        public GameObject offeringItem;
        public Door targetDoor;
        public List<ItemStand> itemStands = new List<ItemStand>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            if (itemStands.Count == 0) itemStands = GetComponentsInChildren<ItemStand>().ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText() => "Altar\n[E] Offer " + (offeringItem == null ? "nothing" : offeringItem.name);

        /// <summary>Takes one offering from the user and opens the closed target door.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZNetView door = targetDoor == null ? null : targetDoor.m_nview;
            if (hold || user == null || offeringItem == null || door == null || !door.IsValid() || door.GetZDO().GetInt(ZDOVars.s_state) != 0) return false;
            if (!user.GetInventory().RemoveItem(offeringItem.name, 1)) return false;
            door.InvokeRPC("UseDoor", true);
            return true;
        }
    }
}

namespace More_World_Locations_AIO.Dungeons
{
    public class AttachPuzzle : MonoBehaviour
    {
        public Door targetDoor;
        public List<ItemStand> itemStands = new List<ItemStand>();
        public Switch lever;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (itemStands.Count == 0) itemStands = GetComponentsInChildren<ItemStand>().ToList();
            if (lever != null) lever.m_onUse = OnSwitchUse;
        }

        /// <summary>Opens the closed target door when every stand holds an item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnSwitchUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            ZNetView door = targetDoor == null ? null : targetDoor.m_nview;
            if (door == null || !door.IsValid() || itemStands.Any(s => s == null || s.GetAttachedItem() == "")) return false;
            if (door.GetZDO().GetInt(ZDOVars.s_state) == 0) door.InvokeRPC("UseDoor", true);
            return true;
        }
    }
}
