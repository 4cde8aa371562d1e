// Stand-in for the game's run state: RunManager, RoundDirector, StatsManager and MenuManager
// (written from the plug-in's callers; not the game's code). Each sets its static instance when it wakes.
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    // Host state: SemiFunc.RunIsLevel() is true while levelIsLevel (and not the shop), RunIsShop() while levelIsShop.
    public bool levelIsLevel, levelIsShop;
    public List<PlayerVoiceChat> voiceChats = new();

    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public bool allExtractionPointsCompleted, extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new();

    private void Awake() => instance = this;
}

// Items bought by the team: the count per item name, and each bought instance's item name under its instance name.
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, string> item = new();
    private int instances;

    // The items known when the run starts: those REPOLib has registered so far.
    private void Awake()
    {
        instance = this;
        foreach (Item registered in REPOLib.Modules.Items.AllItems)
            if (registered) itemDictionary[registered.name] = registered;
    }

    public void ItemAdd(string itemName, ItemAttributes itemAttributes = null, int photonViewID = -1)
    {
        string instanceName = itemName + "/" + ++instances;
        item[instanceName] = itemName;
        if (itemAttributes) itemAttributes.instanceName = instanceName;
    }

    public void ItemRemove(string instanceName)
    {
        if (instanceName == null || !item.Remove(instanceName, out string itemName)) return;
        if (itemsPurchased.TryGetValue(itemName, out int count) && count > 0) itemsPurchased[itemName] = count - 1;
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    public MonoBehaviour currentMenuPage;

    private void Awake() => instance = this;
}
