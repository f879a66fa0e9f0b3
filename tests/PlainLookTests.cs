/*
 * Runs two scenes in turn on the shared started game: a trader with coins whose Quests button is
 * clicked, then a Dverger near a guard tower location who is interacted with. Each resulting
 * window goes through Plain, which fails if it has its own Canvas or any JatifyCard beneath it.
 */
using System.Linq;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using Xunit;

namespace DvergrRedux.Tests
{
    /// Without Jatify (J29), Haldor's Quests button and panel stay on the game's own store panel and the Dvergr
    /// dialog on Jotunn's front canvas, none of them restyled or given a canvas of their own.
    [Collection("Game")]
    public class PlainLookTests
    {
        public PlainLookTests(GameFixture game) { }

        [Fact]
        public void WindowsStayOnTheGamesPanelsUnstyled()
        {
            Host.NewWorld();
            Host.AddItemPrefab("Coins", "$item_coins");
            Host.GiveItem("Coins", 500);
            Host.Interact(Host.AddTrader("$npc_haldor", new Vector3(2f, 0f, 2f)).gameObject);
            Host.Run(1.5f);
            Transform store = StoreGui.instance.m_rootPanel.transform;
            // First throws if no child is named Quests, so the test also fails when the button was
            // never added.
            Transform button = store.GetComponentsInChildren<Transform>().First(t => t.name == "Quests");
            // Invoking onClick directly stands in for a mouse click.
            button.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Host.Run(0.5f);
            Plain(button);
            Plain(store.GetComponentsInChildren<Transform>().First(t => t.name == "Woodpanel"));

            Host.NewWorld();
            Host.AddCreaturePrefab("Dverger", "Dvergr", Character.Faction.Dverger);
            Host.AddLocation("Mistlands_GuardTower1_new", new Vector3(100f, 0f, 0f));
            GameObject giver = Host.Spawn("Dverger", new Vector3(102f, 0f, 2f));
            // Puts the player one unit from the location and about 3.6 units from the giver at
            // (102, 0, 2).
            Host.Player.transform.position = new Vector3(99f, 0f, 0f);
            Host.Run(1.5f);
            Host.Interact(giver);
            Plain(GUIManager.CustomGUIFront.transform.Find("Woodpanel"));
        }

        private static void Plain(Transform window)
        {
            Assert.Null(window.GetComponent<Canvas>());
            // Passing true includes inactive children, so a hidden card still fails.
            Assert.DoesNotContain(window.GetComponentsInChildren<Transform>(true), t => t.name == "JatifyCard");
        }
    }
}
