/*
 * Stand-in for the game's pieces and items: Piece, WearNTear and Destructible (health, wear, damage,
 * removal and destruction), the storage types whose contents drop as item objects beside them,
 * ObjectDB's item prefabs, ItemDrop and SnapToGround.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>The health fraction the piece is drawn with.</summary>
    public float m_healthVisual = 1f;

    /// <summary>Weather wears the piece a little each time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear() => ApplyDamage(1f);

    /// <summary>
    /// Takes a bare amount in this stub, whereas the game's RPC_Damage receives hit data and
    /// applies damage types and resistances to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, float damage) => ApplyDamage(damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        if (m_health <= 0f) return false;
        m_health -= damage;
        SetHealthVisual(m_health / 100f);
        if (m_health <= 0f) Destroy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) => Destroy();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() => Pieces.Remove(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthVisual(float health) => m_healthVisual = health;
}

public sealed class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, float damage)
    {
        m_health -= damage;
        if (m_health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy() => Pieces.Remove(gameObject);
}

internal static class Pieces
{
    /// <summary>A networked object goes through ZNetScene, so its ZDO goes too.</summary>
    internal static void Remove(GameObject gameObject)
    {
        if (gameObject.GetComponent<ZNetView>() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    internal static void Drop(string item, Vector3 position)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (prefab != null) Object.Instantiate(prefab, position + Vector3.up, Quaternion.identity);
    }
}

/// <summary>Stand-in base of the storage types: item prefab names that drop as item objects.</summary>
public abstract class ItemHolder : MonoBehaviour
{
    public List<string> m_items = new List<string>();

    public void DropAllItems()
    {
        foreach (string item in m_items) Pieces.Drop(item, transform.position);
        m_items.Clear();
    }
}

public sealed class Container : ItemHolder
{
    public bool m_inUse;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
}

public sealed class ItemStand : ItemHolder
{
    public void DropItem() => DropAllItems();
}

public sealed class ArmorStand : MonoBehaviour
{
    public sealed class ArmorStandSlot { public string m_item; }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    public void DropItem(int index)
    {
        if (m_slots[index].m_item != null) Pieces.Drop(m_slots[index].m_item, transform.position);
        m_slots[index].m_item = null;
    }
}

public sealed class Smelter : ItemHolder { }
public sealed class CookingStation : ItemHolder { }
public sealed class Fermenter : ItemHolder { }
/// <summary>
/// Empty in this stub, unlike the game's ItemDrop, which carries the dropped item's data.
/// </summary>
public sealed class ItemDrop : MonoBehaviour { }
/// <summary>
/// Empty in this stub; the game's SnapToGround moves its object down onto the ground.
/// </summary>
public sealed class SnapToGround : MonoBehaviour { }

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_items.AddRange(ZNetScene.instance.Prefabs.Where(prefab => prefab.GetComponent<ItemDrop>() != null));
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}
