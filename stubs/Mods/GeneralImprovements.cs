// Stand-in for the GeneralImprovements mod: its postfix on the scrap value sync sets the level's scrap
// total from all the scrap out in the level, and its HUD shows what has been found of it.
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GeneralImprovements
{
    [BepInPlugin("ShaosilGaming.GeneralImprovements", "GeneralImprovements", "1.4.9")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony("ShaosilGaming.GeneralImprovements").Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(Total)));

        static void Total(RoundManager __instance) =>
            __instance.totalScrapValueInLevel = FindObjectsOfType<GrabbableObject>()
                .Where(g => g.IsSpawned && g.itemProperties.isScrap && !g.isInShipRoom && !g.isInElevator).Sum(g => g.scrapValue);

        private TextMeshProUGUI text;

        private void Update()
        {
            var rm = RoundManager.Instance;
            if (rm == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) { if (text) text.gameObject.SetActive(false); return; }
            if (!text)
            {
                var hud = new GameObject("GeneralImprovements.Scrap");
                hud.AddComponent<Canvas>();
                text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
                text.rectTransform.SetParent(hud.transform, false);
            }
            text.gameObject.SetActive(true);
            text.text = $"Scrap found: ${rm.valueOfFoundScrapItems} of ${rm.totalScrapValueInLevel}";
        }
    }
}
