/*
 * Covers the three items from the moment they are registered to the moment they are used. It
 * checks that each prefab is cloned from the health pack, that eating a finger works locally and
 * over the network, and that the finger cap and the shop refuse it. It also checks that the
 * blindfold and talisman each work once, where the shop pools place the items, that the stats are
 * kept into the next level, and how the powers rank. Every test starts from Game.Fresh(), places
 * an item with Drop and uses it with Host.Use. It then advances time with Host.Wait before it
 * checks fingers, powers, HUD text recorded in GUI.Drawn and events recorded in
 * NetworkedEvent.Sent.
 */
using System.Linq;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

public class ItemTests
{
    private static GameObject Drop(Item item) => Items.SpawnItem(item, new Vector3(0f, 0.3f, 1f), Quaternion.identity);
    /// <summary>
    /// Shows needs one drawn string to equal the text exactly, so a message that carries extra
    /// numbers must be matched with StartsWith instead, as the finger count check below does.
    /// </summary>
    private static bool Shows(string text) => GUI.Drawn.Contains(text);

    [Fact]
    public void TheThreeItemsAreBuiltFromTheHealthPackAndRegisteredWithModelColliderBehaviourValueAndIcon()
    {
        Game.Fresh();
        // Each row pairs an item with the behaviour type its prefab must carry and its expected
        // valueMax. The finger's price scales with the config, so a ShopPrice of 40 would expect
        // 10000, while the other two prices are fixed.
        var items = new (RuntimeItem Runtime, System.Type Behaviour, float Value)[]
        {
            (FingerItem.Runtime, typeof(CursedFingerItem), SukunaConfig.ShopPrice.Value * 250f),
            (BandanaItem.Runtime, typeof(GojoBlindfoldItem), 12500f), (TalismanItem.Runtime, typeof(TenShadowsTalismanItem), 10000f),
        };
        foreach (var (runtime, behaviour, value) in items)
        {
            var item = runtime.Item;
            Assert.Contains(item, StatsManager.instance.itemDictionary.Values);
            Assert.Equal(runtime.Spec.DisplayName, item.itemName);
            Assert.Equal(value, item.value.valueMax);
            var prefab = item.prefab.Prefab;
            Assert.Contains(prefab.GetComponentsInChildren<MonoBehaviour>(true), b => b.GetType() == behaviour);
            // The true argument also searches inactive children, so no ItemHealthPack from the
            // donor may remain anywhere in the clone.
            Assert.Empty(prefab.GetComponentsInChildren<ItemHealthPack>(true));
            // Every "'s" is removed, so "Gojo's Blindfold" must have an enabled renderer named
            // "Gojo Blindfold Model".
            var model = runtime.Spec.DisplayName.Replace("'s", "") + " Model";
            Assert.Contains(prefab.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled && r.gameObject.name == model);
            // Trigger colliders are ignored; exactly one solid collider must remain, and it must
            // be a box.
            var box = Assert.IsType<BoxCollider>(Assert.Single(prefab.GetComponentsInChildren<Collider>(true), c => !c.isTrigger));
            // The box may sit on the donor's scaled mesh: the size is fitted in the prefab's space.
            Assert.True((box.transform.TransformVector(box.size) - runtime.Spec.ColliderSize).magnitude < 1e-4f);
            Assert.True(prefab.GetComponent<ItemAttributes>().icon);
            Assert.Equal(64, runtime.Icon.width);
        }
    }

    [Fact]
    public void EatingAFingerCountsItMakesSukunaTakesTheItemOutOfTheRunAndTellsEveryClient()
    {
        Game.Fresh();
        // The player starts as Gojo, so the IsSukuna check below shows that a finger replaces that
        // power.
        Powers.Grant(Game.Me, Powers.Kind.Gojo);
        var finger = Drop(FingerItem.Item).GetComponent<ItemAttributes>();
        // The short wait gives the spawned item time to get its instanceName entry in
        // StatsManager.item before the key is read.
        Host.Wait(0.1f);
        var instance = finger.instanceName;
        Assert.Contains(instance, StatsManager.instance.item.Keys);
        Host.Use();
        Host.Wait(0.2f);
        Assert.Equal(1, Fingers.Get(Game.Me));
        Assert.True(Powers.IsSukuna(Game.Me));
        Assert.Empty(Host.Items());
        // Eating removes the instance's key as well as the object, so the finger is not carried on
        // through the run.
        Assert.DoesNotContain(instance, StatsManager.instance.item.Keys);
        Assert.Equal(PowerHud.Current.MaxEnergy, PowerHud.Current.Energy);
        Assert.True(Shows("RYOMEN SUKUNA HAS AWAKENED"));

        // The host in a room: the second finger goes out to the others, and a client applies what it receives.
        PhotonNetwork.InRoom = true;
        Drop(FingerItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.True(Shows("CURSED FINGER CONSUMED"));
        // In the payload, index 0 holds the technique byte and index 7 holds the eater's finger
        // count, which is 2 after the second finger.
        var sent = (object[])NetworkedEvent.Sent.Last().Content;
        Assert.Equal((byte)Tech.FingerEaten, sent[0]);
        Assert.Equal(2, sent[7]);
        PhotonNetwork.IsMasterClient = false;
        // The count in the payload is changed to 3 before it is replayed as a non-master client,
        // so the 3 seen afterwards comes from the received data.
        sent[7] = 3;
        SukunaNet.Event.EventAction(new EventData { CustomData = sent });
        Host.Wait(0.2f);
        Assert.Equal(3, Fingers.Get(Game.Me));
        Assert.Contains(GUI.Drawn, t => t.StartsWith("Finger 3 / 20"));
    }

    [Fact]
    public void AFingerIsRefusedAtTheCapAndDoesNothingInTheShop()
    {
        Game.Fresh();
        // The original cap is saved here and restored before the shop half, so that half runs
        // under the usual cap.
        var max = SukunaConfig.MaxFingers.Value;
        SukunaConfig.MaxFingers.Value = 1;
        Fingers.SetHost(Game.Me.steamID, 1);
        Drop(FingerItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.Equal(1, Fingers.Get(Game.Me));
        // A refused finger stays in the inventory, and its toggle is set back to off.
        Assert.False(Assert.Single(Host.Items()).GetComponent<ItemToggle>().toggleState);
        Assert.True(Shows("YOUR BODY CAN'T HOLD MORE"));

        SukunaConfig.MaxFingers.Value = max;
        // In the shop, using a finger must neither count it nor consume it, even after a longer
        // wait.
        Host.Do("shop");
        Drop(FingerItem.Item);
        Host.Use();
        Host.Wait(0.5f);
        Assert.Equal(1, Fingers.Get(Game.Me));
        Assert.Single(Host.Items());
    }

    [Fact]
    public void TheBlindfoldMakesGojoOnceThenIsRefused()
    {
        Game.Fresh();
        // Starting with two fingers lets the test check that becoming Gojo leaves the finger count
        // untouched.
        Fingers.SetHost(Game.Me.steamID, 2);
        Drop(BandanaItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.True(Powers.IsGojo(Game.Me));
        Assert.Equal(2, Fingers.Get(Game.Me));
        Assert.Empty(Host.Items());
        Assert.True(Shows("THE SIX EYES OPEN"));

        Drop(BandanaItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.Single(Host.Items());
        Assert.True(Shows("YOU ALREADY SEE WITH THE SIX EYES"));
    }

    [Fact]
    public void TheTalismanMakesMegumiOnceThenIsRefused()
    {
        Game.Fresh();
        Powers.Grant(Game.Me, Powers.Kind.Gojo);
        Drop(TalismanItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.True(Powers.IsMegumi(Game.Me));
        Assert.Empty(Host.Items());
        Assert.True(Shows("THE TEN SHADOWS ANSWER YOU"));

        Drop(TalismanItem.Item);
        Host.Use();
        Host.Wait(0.2f);
        Assert.Single(Host.Items());
        Assert.True(Shows("THE TEN SHADOWS ALREADY ANSWER YOU"));
    }

    [Fact]
    public void TheShopSellsOnlyTheFingerAmongHealthPacksByChanceAndOnlyTheHostChangesIt()
    {
        Game.Fresh();
        var shop = ShopManager.instance;
        var ours = new[] { FingerItem.Item, BandanaItem.Item, TalismanItem.Item };
        // The first three pools must never hold the mod's items; only the health-pack pool, the
        // fourth, may hold the finger.
        var pools = new[] { shop.potentialItems, shop.potentialItemConsumables, shop.potentialItemUpgrades, shop.potentialItemHealthPacks };
        SukunaConfig.ShopChance.Value = 1f;
        Host.Do("shop");
        Assert.Equal(new[] { FingerItem.Item }, shop.potentialItemHealthPacks.Intersect(ours));
        Assert.Empty(pools.Take(3).SelectMany(p => p).Intersect(ours));
        SukunaConfig.ShopChance.Value = 0f;
        // Calling the patched method directly rebuilds the pools, this time with a chance of 0.
        shop.GetAllItemsFromStatsManager();
        Assert.Empty(pools.SelectMany(p => p).Intersect(ours));
        // A client's pools are the host's business.
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        shop.GetAllItemsFromStatsManager();
        // Intersect drops duplicates, so a count of 3 means that on a client all three items are
        // still somewhere in the pools, untouched by the patch.
        Assert.Equal(3, pools.SelectMany(p => p).Intersect(ours).Count());
    }

    [Fact]
    public void TheStatsAreRegisteredWhenStatsManagerStartsAndKeptIntoTheNextLevel()
    {
        Game.Fresh();
        var stats = StatsManager.instance;
        var keys = new[] { "playerUpgradeSukunaFingers", "playerUpgradeGojoBlindfold", "playerUpgradeMegumiShadows" };
        foreach (var key in keys)
        {
            // The keys are removed first, so the Start call below must add them back itself.
            stats.dictionaryOfDictionaries.Remove(key);
            stats.upgradesInfo.Remove(key);
        }
        stats.Start();
        Assert.All(keys, k => Assert.True(stats.dictionaryOfDictionaries.ContainsKey(k) && stats.upgradesInfo.ContainsKey(k)));
        Assert.Equal("Sukuna's Fingers", stats.upgradesInfo[keys[0]].displayName);

        Drop(FingerItem.Item);
        Host.Use();
        // The new level follows straight after use, and the finger stat must still be stored under
        // the player's steamID.
        Host.NewLevel();
        Assert.Equal(1, stats.dictionaryOfDictionaries[keys[0]][Game.Me.steamID]);
        Assert.True(Powers.IsSukuna(Game.Me));
    }

    [Fact]
    public void GojoOutranksMegumiAndBothOutrankSukuna()
    {
        Game.Fresh();
        var id = Game.Me.steamID;
        // All three stats are set, then removed one at a time. Each step shows the ranking Gojo
        // over Megumi over Sukuna, and the HUD follows whichever controller ranks highest.
        Fingers.SetLocal(id, 3);
        Blindfold.Stat.SetLocal(id, 1);
        Shadows.Stat.SetLocal(id, 1);
        Host.Wait(0.1f);
        Assert.Equal((true, false, false), (Powers.IsGojo(Game.Me), Powers.IsMegumi(Game.Me), Powers.IsSukuna(Game.Me)));
        Assert.Same(GojoController.Instance, PowerHud.Current);
        Blindfold.Stat.SetLocal(id, 0);
        Host.Wait(0.1f);
        Assert.Equal((false, true, false), (Powers.IsGojo(Game.Me), Powers.IsMegumi(Game.Me), Powers.IsSukuna(Game.Me)));
        Assert.Same(MegumiController.Instance, PowerHud.Current);
        Shadows.Stat.SetLocal(id, 0);
        Host.Wait(0.1f);
        Assert.Equal((false, false, true), (Powers.IsGojo(Game.Me), Powers.IsMegumi(Game.Me), Powers.IsSukuna(Game.Me)));
        Assert.Same(SukunaController.Instance, PowerHud.Current);
    }
}
