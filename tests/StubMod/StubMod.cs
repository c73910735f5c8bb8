// Test data: a mod that carries its own copy of AzuEPI's API, whose methods do nothing, in all four
// AddSlot shapes, and that also calls the installed AzuEPI directly, as a soft dependency. Like every
// UI mod's, one of its types derives from the API's: it registers a notice provider that hands each
// notice back to the game.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using TalmeVik.API;

namespace StubMod
{
    [BepInPlugin("test.stubmod", "Stub Mod", "1.0.0")]
    public class StubModPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Notices.Register("test.stubmod", new GameNotices());
            Logger.LogInfo("IsLoaded: " + AzuEPI.API.IsLoaded());
            AzuEPI.API.AddSlot("StubRing", p => null, it => true, 0);
            AzuEPI.API.AddSlot("StubCape", "CapeWolf", 0);
            AzuEPI.API.AddSlot("StubBelt", new List<string> { "BeltStrength", "BeltTrollLeather" }, 0);
            AzuEPI.API.AddSlot("StubCharm", it => true, 0, true);
            if (Chainloader.PluginInfos.TryGetValue("Azumatt.AzuExtendedPlayerInventory", out PluginInfo azu))
            {
                azu.Instance.GetType().Assembly.GetType("AzuEPI.API").GetMethod("AddSlot")
                    .Invoke(null, new object[] { "StubAmulet", null, null, -1 });
                Logger.LogInfo("origin of StubAmulet: " + CustomSlots.OriginOf("StubAmulet"));
            }
        }
    }

    public class GameNotices : NoticeProvider
    {
        public override bool Show(Notice notice) => false;
    }
}

namespace AzuEPI
{
    public static class API
    {
        public static bool IsLoaded() => false;

        public static bool AddSlot(string slotName, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid, int position) => false;

        public static bool AddSlot(string slotName, string prefabName, int position) => false;

        public static bool AddSlot(string slotName, List<string> prefabNames, int position) => false;

        public static bool AddSlot(string slotName, Func<ItemDrop.ItemData, bool> isValid, int position, bool equipOnUse) => false;

        public static bool RemoveSlot(string slotName) => false;
    }
}
