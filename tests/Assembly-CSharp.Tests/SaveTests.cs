/*
 * Checks the save manager's static saveData, Save, Load and Delete against CCDS_SaveData.json
 * under Application.persistentDataPath and its .backup copy. Each test edits the shared saveData
 * and forces a save. It then reads the file text, or reloads into a fresh object, to see what was
 * kept.
 */
using System.IO;
using QualeVo.CCDS;
using UnityEngine;
using Xunit;

/// <summary>C5: the save file with its backup, defaults, autosave, delete, and the profile's records kept through a save.</summary>
public class SaveTests : CityTest
{
    private static string SaveFile => Path.Combine(Application.persistentDataPath, "CCDS_SaveData.json");

    [Fact]
    public void SaveKeepsABackupThatABadFileLoadsFromElseDefaults()
    {
        // Two forced saves are made: the second writes 999, and the backup must still hold the
        // earlier 1234.
        CCDS_SaveGameManager.saveData.playerMoney = 1234;
        CCDS_SaveGameManager.Save(true);
        CCDS_SaveGameManager.saveData.playerMoney = 999;
        CCDS_SaveGameManager.Save(true);
        Assert.Contains("\"playerMoney\": 1234", File.ReadAllText(SaveFile + ".backup"));

        // With a broken main file, Load must fall back to the backup and give 1234 back.
        File.WriteAllText(SaveFile, "{ broken");
        CCDS_SaveGameManager.Load();
        Assert.Equal(1234, CCDS_SaveGameManager.saveData.playerMoney);

        // Delete removes both files and resets money to the default of 5000.
        CCDS_SaveGameManager.Delete();
        Assert.False(File.Exists(SaveFile) || File.Exists(SaveFile + ".backup"));
        Assert.Equal(5000, CCDS_SaveGameManager.saveData.playerMoney);
    }

    [Fact]
    public void AFreshProfilesMoneyIsAutosavedFromItsFirstGameplayOn()
    {
        Object.DestroyImmediate(CCDS_TutorialManager.Instance.gameObject); // a closed tutorial saves too
        // 100 is added to the default 5000. Within 31 s the autosave must have written 5100 and
        // cleared firstGameplay.
        CCDS.ChangeMoney(100);
        EngineHost.Run(31f);
        Assert.Contains("\"playerMoney\": 5100", File.ReadAllText(SaveFile));
        Assert.Contains("\"firstGameplay\": false", File.ReadAllText(SaveFile));
    }

    [Fact]
    public void AFreshProfilesDefaultsAreWrittenAtOnceSoItsNameOutlivesARestart()
    {
        string name = CCDS_SaveGameManager.saveData.playerName;
        Assert.True(File.Exists(SaveFile));
        // saveData is replaced by a blank object before Load, so the name can only come from the
        // file written at start.
        CCDS_SaveGameManager.saveData = new CCDS_SaveData();
        CCDS_SaveGameManager.Load();
        Assert.Equal(name, CCDS_SaveGameManager.saveData.playerName);
    }

    [Fact]
    public void RecordsLevelsPurchasesAndCustomizationSurviveASave()
    {
        CCDS_SaveData data = CCDS_SaveGameManager.saveData;
        // The second Race entry has a worse time and is not completed but has a higher score. Best
        // time 50, best score 300 and completed true are each kept on their own.
        data.AddOrUpdateMissionRecord("Race", 50f, 100, true);
        data.AddOrUpdateMissionRecord("Race", 60f, 300, false);
        // 2500 XP must give level 3. The repeated purchase is kept once, and the later
        // customization of vehicle 1 replaces the first.
        data.AddXP(2500);
        data.PurchaseItem("Neon");
        data.PurchaseItem("Neon");
        data.SaveVehicleCustomization(1, "{a}");
        data.SaveVehicleCustomization(1, "{b}");
        CCDS_SaveGameManager.Save(true);
        CCDS_SaveGameManager.saveData = new CCDS_SaveData();
        CCDS_SaveGameManager.Load();

        data = CCDS_SaveGameManager.saveData;
        CCDS_SaveData.MissionRecord record = data.GetMissionRecord("Race");
        Assert.Equal((50f, 300, true), (record.bestTime, record.bestScore, record.completed));
        Assert.Equal(3, data.multiplayerLevel);
        Assert.Single(data.purchasedItems);
        Assert.Equal("{b}", data.GetVehicleCustomization(1));
    }
}
