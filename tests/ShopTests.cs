/*
 * Exercises the smith-stocking patches. Opening the Monsoon blacksmith's shop as world host places
 * each of the three set pieces into its pouch once per world, and records world-UID/item-ID keys
 * in the shared config. Later openings or restocks skip any key already recorded. Each test builds
 * fresh prefabs, a merchant with a child pouch, and a host player with a new GUID, so keys written
 * by one test do not affect another. Other tests cover non-hosts, other scenes or merchants, a
 * missing prefab, the pouch refresh timer and the set's own buy prices.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Plugin;

public class ShopTests : IDisposable
{
    /// <summary>
    /// Item IDs of the three set pieces; the constructor registers a prefab for each one before any
    /// shop is opened.
    /// </summary>
    private static readonly int[] Set = { -938570, -938571, -938572 };
    private readonly Merchant smith;
    private readonly MerchantPouch pouch;
    private readonly Character player;

    /// <summary>The Monsoon blacksmith, the set's prefabs and a player who hosts a new world.</summary>
    public ShopTests()
    {
        foreach (var id in Set) ResourcesPrefabManager.Instance.ItemPrefabs[id] = MakeItem(id);
        smith = Smith("Monsoon");
        pouch = (MerchantPouch)smith.MerchantPouch;
        player = Make<Character>("Player");
        player.UID = Guid.NewGuid().ToString();
        CharacterManager.Instance.WorldHost = player;
        // Discards setup output, so each test's Log() call sees only what the shop opening
        // produced.
        Log();
    }

    /// <summary>
    /// The Photon non-master flag is static, so it is reset after every test; otherwise later tests
    /// would no longer act as host.
    /// </summary>
    public void Dispose() { PhotonNetwork.isNonMasterClientInRoom = false; }

    /// <summary>
    /// Builds a merchant in the named scene with the given holder UID; the Monsoon scene together
    /// with the default UID is the smith that the tests expect to be seeded.
    /// </summary>
    private static Merchant Smith(string scene, string uid = "3Rx_R0XDLUmYaNWm66SVCQ")
    {
        var merchant = Make<Merchant>("Blacksmith");
        merchant.gameObject.scene = new Scene { name = scene };
        merchant.HolderUID = uid;
        var pouch = Make<MerchantPouch>("Pouch", merchant.gameObject);
        pouch.Merchant = merchant;
        merchant.MerchantPouch = pouch;
        return merchant;
    }

    /// <summary>
    /// Item IDs currently in the pouch, sorted ascending, skipping items queued for destruction;
    /// the full set comes out as -938572, -938571, -938570.
    /// </summary>
    private static int[] Stock(MerchantPouch pouch)
    {
        return pouch.GetComponentsInChildren<Item>(true).Where(i => !i.IsPendingDestroy).Select(i => i.ItemID).OrderBy(i => i).ToArray();
    }

    [Fact]
    public void OpeningTheShopStocksTheSetOncePerWorld()
    {
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new[] { -938572, -938571, -938570 }, Stock(pouch));
        Assert.All(pouch.GetItemsFromID(-938570), i => Assert.Same(pouch, i.ParentContainer));
        // Each of the three placements writes one log line that ends in placed=True.
        Assert.Equal(3, Log().Split('\n').Count(l => l.Contains("Monsoon blacksmith stock -93857") && l.EndsWith("placed=True")));
        var record = File.ReadAllText(ConfigPath);
        Assert.All(Set, id => Assert.Contains((string)player.UID + "/" + id, record));

        // Detaches every item to empty the pouch; a second opening must still add nothing, because
        // this world's keys are already recorded.
        foreach (var item in pouch.GetComponentsInChildren<Item>(true)) item.transform.parent = null;
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Empty(Stock(pouch));
        // A world recorded before the game restarted is not stocked again either.
        player.UID = "EarlierWorld";
        // The config written before load already lists EarlierWorld for all three pieces, so
        // nothing is placed.
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Empty(Stock(pouch));
    }

    [Fact]
    public void APieceAlreadyThereIsRecordedWithoutASecondOne()
    {
        // The -938571 already in the pouch counts as stocked, so the result holds one of each
        // piece rather than two helmets.
        MakeItem(-938571).ChangeParent(pouch.transform);
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new[] { -938572, -938571, -938570 }, Stock(pouch));
    }

    [Fact]
    public void ABareWorldKeyStillLetsTheBootsBeStocked()
    {
        // The bare LegacyWorld entry keeps out every piece except -938572, and afterwards the
        // config holds LegacyWorld/-938570.
        player.UID = "LegacyWorld";
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new[] { -938572 }, Stock(pouch));
        Assert.Contains("LegacyWorld/-938570", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AMissingPrefabIsStockedAtALaterOpening()
    {
        // With no prefab for -938572, the piece is warned about and left unrecorded, so the next
        // opening after it is registered places the full set.
        ResourcesPrefabManager.Instance.ItemPrefabs.Remove(-938572);
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Contains("[Warning:Marsh Mercenary Set] No registered prefab for smith stock -938572", Log());
        Assert.DoesNotContain(player.UID + "/-938572", File.ReadAllText(ConfigPath));
        ResourcesPrefabManager.Instance.ItemPrefabs[-938572] = MakeItem(-938572);
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Equal(new[] { -938572, -938571, -938570 }, Stock(pouch));
    }

    [Fact]
    public void OnlyTheHostOpeningTheMonsoonSmithsShopSeeds()
    {
        // Each call misses exactly one condition: no confirmation, no player, the wrong scene, the
        // wrong holder UID, and finally a non-master client. None of them stocks or records
        // anything.
        smith.OnReceiveConfirmStartShopping(false, player);
        smith.OnReceiveConfirmStartShopping(true, null);
        Smith("Berg").OnReceiveConfirmStartShopping(true, player);
        Smith("Monsoon", "OtherMerchant").OnReceiveConfirmStartShopping(true, player);
        PhotonNetwork.isNonMasterClientInRoom = true;
        smith.OnReceiveConfirmStartShopping(true, player);
        Assert.Empty(Stock(pouch));
        Assert.DoesNotContain((string)player.UID, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void TheRefreshRestocksTheSmithOnceItsTimeHasCome()
    {
        // The next refresh time is private, so it is set by reflection around GameTime 100: a
        // value of 101 is not yet due, while 100 is due.
        var refresh = AccessTools.Field(typeof(MerchantPouch), "m_nextRefreshTime");
        EnvironmentConditions.GameTime = 100;
        refresh.SetValue(pouch, 101.0);
        pouch.RefreshInventory(null);
        Assert.Empty(Stock(pouch));

        refresh.SetValue(pouch, 100.0);
        // The refresh is due, but a non-master client still does not restock.
        PhotonNetwork.isNonMasterClientInRoom = true;
        pouch.RefreshInventory(null);
        Assert.Empty(Stock(pouch));

        PhotonNetwork.isNonMasterClientInRoom = false;
        // A refresh of the Berg smith's pouch never brings in the set.
        var elsewhere = (MerchantPouch)Smith("Berg").MerchantPouch;
        elsewhere.RefreshInventory(null);
        Assert.Empty(Stock(elsewhere));

        refresh.SetValue(pouch, 100.0);
        // With the chest piece already present, the due refresh adds only the other two.
        MakeItem(-938570).ChangeParent(pouch.transform);
        pouch.RefreshInventory(null);
        Assert.Equal(new[] { -938572, -938571, -938570 }, Stock(pouch));
    }

    [Fact]
    public void TheSetHasItsOwnPricesAtTheSmith()
    {
        // The game value of 77 is replaced at the Monsoon smith by 900, 350 and 250 for -938570,
        // -938571 and -938572; another merchant, or no merchant at all, keeps 77.
        var pieces = Set.Select(MakeItem).ToArray();
        foreach (var piece in pieces) piece.Value = 77;
        Assert.Equal(new[] { 900, 350, 250 }, pieces.Select(p => p.GetBuyValue(player, smith, true)));
        Assert.Equal(77, pieces[0].GetBuyValue(player, Smith("Berg"), true));
        Assert.Equal(77, pieces[0].GetBuyValue(player, null, true));
        // The previous owner buying back within the rebuy time pays the game's price.
        EnvironmentConditions.GameTime = 10;
        // A RebuyLimitTime of 11 against a GameTime of 10 keeps the window open, so the false-flag
        // call gets 77 while the true-flag call still gets 900; at 10 the window has closed and
        // 900 returns.
        pieces[0].PreviousOwnerUID = player.UID;
        pieces[0].RebuyLimitTime = 11;
        Assert.Equal(77, pieces[0].GetBuyValue(player, smith, false));
        Assert.Equal(900, pieces[0].GetBuyValue(player, smith, true));
        pieces[0].RebuyLimitTime = 10;
        Assert.Equal(900, pieces[0].GetBuyValue(player, smith, false));
    }
}
