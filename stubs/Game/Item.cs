// Stand-in for the game's Item asset, ItemAttributes, ItemManager, ItemVolume, ItemInfoUI and InputKey (written
// from the plug-in's callers; not the game's code).
using System.Collections.Generic;
using UnityEngine;

public enum InputKey { Interact }

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public Value value;
    public PrefabRef prefab;
    public bool physicalItem = true;
    public bool disabled;
    public int maxAmountInShop;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();

    private void Awake() => instance = this;

    // The game's part at the start of a level: what was bought is spawned in a row on the truck's floor.
    private void Start()
    {
        if (!SemiFunc.RunIsLevel()) return;
        GetPurchasedItems();
        for (int i = 0; i < purchasedItems.Count; i++)
            REPOLib.Modules.Items.SpawnItem(purchasedItems[i], new Vector3(-4.5f + i * 0.45f, 0.3f, 3f), Quaternion.identity);
    }

    // One entry per bought copy of each known item.
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager stats = StatsManager.instance;
        if (!stats) return;
        foreach (KeyValuePair<string, int> bought in stats.itemsPurchased)
            if (stats.itemDictionary.TryGetValue(bought.Key, out Item item))
                for (int i = 0; i < bought.Value; i++)
                    purchasedItems.Add(item);
    }
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string messageCurrent;
    public List<string> messages = new List<string>();

    private void Awake() => instance = this;

    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        messageCurrent = message;
        messages.Add(message);
    }
}
