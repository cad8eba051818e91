// Stand-in for the game's ship and menus: the terminal and its pages, the HUD, the Company's deposit
// desk, the network manager of the game, the launch screen and the main menu.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, overrideOptions;
    public int maxCharactersToType = 25;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText;
    public int textAdded, groupCredits;
    public TerminalNode currentNode;
    public bool modifyingText;
    public string currentText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Enter pressed: the node for what was typed, or the terminal's complaint.</summary>
    public void OnSubmit()
    {
        var node = ParsePlayerSentence();
        if (node == null)
        {
            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "[There was no action supplied with the word.]\n\n";
        }
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        modifyingText = true;
        // The route placeholder is simply removed here, where the game's terminal puts the number
        // of items on their way in its place.
        screenText.text = currentText = "\n\n" + node.displayText.Replace("[numberOfItemsOnRoute]", "");
        textAdded = 0;
        modifyingText = false;
    }

    /// <summary>The node for the keyword typed at the end of the screen, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var text = screenText.text;
        var typed = text.Substring(text.Length - Mathf.Clamp(textAdded, 0, text.Length)).Trim().ToLowerInvariant();
        var word = typed.Split(' ').FirstOrDefault() ?? "";
        // Only an exact match of the first typed word against a keyword counts here, where the
        // game's terminal also takes shortened words and verb-and-noun sentences.
        return terminalNodes.allKeywords.FirstOrDefault(k => k != null && word != "" && k.word == word)?.specialKeywordResult;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI tipsPanelBody;
    public Animator moneyRewardsAnimator;
    /// <summary>What the HUD shows, one line each, for whoever watches the screen.</summary>
    public readonly List<string> Shown = new();

    private void Awake()
    {
        Instance = this;
        var nm = NetworkManager.Singleton;
        nm.Rpcs["credits"] = a => DisplayCreditsEarning((int)a[0], a[1].ToObject<ulong[]>()
            .Select(nm.SpawnManager.Find<GrabbableObject>).Where(g => g != null).ToArray(), (int)a[2]);
    }

    public void DisplayGlobalNotification(string displayText) => Shown.Add(displayText);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayCreditsEarning(int creditsEarned, GrabbableObject[] objectsSold, int newGroupCredits)
    {
        Shown.Add($"Receipt: {string.Join(", ", objectsSold.Where(g => g != null).Select(g => $"{g.itemProperties.itemName} ${g.scrapValue}"))}; +${creditsEarned}, ${newGroupCredits} in all");
        moneyRewardsAnimator?.SetTrigger("showRewards");
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public NetworkObject deskObjectsContainer;
    public float companyBuyingRate = 1;

    /// <summary>Sells what lies on the desk, adds the credits and shows the receipt on every player's screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItemsOnServer()
    {
        if (!IsServer) return;
        var sold = deskObjectsContainer.GetComponentsInChildren<GrabbableObject>().Where(g => g.itemProperties.isScrap).ToArray();
        int credits = (int)(sold.Sum(g => g.scrapValue) * companyBuyingRate);
        var terminal = FindObjectOfType<Terminal>();
        terminal.groupCredits += credits;
        NetworkManager.Singleton.ClientRpc("credits", null, credits, sold.Select(g => g.NetworkObjectId).ToArray(), terminal.groupCredits);
        HUDManager.Instance.DisplayCreditsEarning(credits, sold, terminal.groupCredits);
        foreach (var g in sold) g.NetworkObject.Despawn();
    }
}

public class HostSettings
{
    public string lobbyName, serverTag;
    public bool isLobbyPublic;
    public HostSettings(string name, bool isPublic, string setTag = "") { lobbyName = name; isLobbyPublic = isPublic; serverTag = setTag; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "LCSaveFile1";
    public HostSettings lobbyHostSettings;
    private void Awake() => Instance = this;

    /// <summary>Hosts a game: the ship's scene on the save named in currentSaveFileName.</summary>
    public void StartHost()
    {
        NetworkManager.Singleton.StartHost();
        SceneManager.LoadScene("SampleSceneRelay");
    }

    /// <summary>Joins the host's game as this client: the ship's scene, where the host brings it.</summary>
    public void StartClient(ulong id)
    {
        NetworkManager.Singleton.StartClient(id);
        SceneManager.LoadScene("SampleSceneRelay");
    }

    /// <summary>The items in the ship, with their values and saved data.</summary>
    public void SaveGame()
    {
        var sor = StartOfRound.Instance;
        var items = FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && g.isInShipRoom && sor.allItemsList.itemsList.Contains(g.itemProperties)).ToList();
        ES3.Save("shipGrabbableItemIDs", items.Select(g => sor.allItemsList.itemsList.IndexOf(g.itemProperties)).ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", items.Select(g => new[] { g.transform.localPosition.x, g.transform.localPosition.y, g.transform.localPosition.z }).ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", items.Select(g => g.scrapValue).ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", items.Select(g => g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0).ToArray(), currentSaveFileName);
        ES3.Save("daysSpent", sor.gameStats.daysSpent, currentSaveFileName);
        ES3.Save("groupCredits", FindObjectOfType<Terminal>()?.groupCredits ?? 0, currentSaveFileName);
    }

    /// <summary>What the save holds back in the ship.</summary>
    public void LoadShip()
    {
        var sor = StartOfRound.Instance;
        var file = currentSaveFileName;
        if (!ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        sor.gameStats.daysSpent = ES3.Load("daysSpent", file, 0);
        if (FindObjectOfType<Terminal>() is { } t) t.groupCredits = ES3.Load("groupCredits", file, t.groupCredits);
        var ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        var pos = ES3.Load<float[][]>("shipGrabbableItemPos", file);
        var values = ES3.Load<int[]>("shipScrapValues", file);
        var data = ES3.Load<int[]>("shipItemSaveData", file);
        for (int i = 0; i < ids.Length; i++)
        {
            var item = sor.allItemsList.itemsList[ids[i]];
            var go = Instantiate(item.spawnPrefab, sor.elevatorTransform);
            go.transform.localPosition = new Vector3(pos[i][0], pos[i][1], pos[i][2]);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 1;
            g.hasHitGround = g.reachedFloorTarget = true;
            g.targetFloorPosition = go.transform.localPosition;
            g.isInShipRoom = g.isInElevator = g.scrapPersistedThroughRounds = true;
            if (item.saveItemVariable) g.LoadItemSaveData(data[i]);
            go.GetComponent<NetworkObject>().Spawn();
            if (item.isScrap) g.SetScrapValue(values[i]);
        }
    }
}

/// <summary>
/// The launch choice ignores its online flag here and always loads the main menu, where the game
/// uses that flag to choose between its online and LAN start.
/// </summary>
public class PreInitSceneScript : MonoBehaviour
{
    /// <summary>On from the launch screen to the main menu.</summary>
    public void ChooseLaunchOption(bool online) => SceneManager.LoadScene("MainMenu");
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
}
