using System.Reflection;
using QualeVo.CCDS;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The base of tests that run in the "city" scene as the start builds it, its first frame run.</summary>
public abstract class CityTest : EngineTest
{
    protected readonly CCDS_GameplayManager gameplay;
    protected readonly CCDS_Player player;

    protected CityTest()
    {
        // The engine reloads the scripts' statics each time play starts; here one process runs every test.
        foreach (string field in new[] { "isInitialized", "isDirty", "lastSavedDataHash" })
            typeof(CCDS_SaveGameManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, field == "lastSavedDataHash" ? (object)0 : false);
        CCDS_SaveGameManager.saveData = new CCDS_SaveData();
        typeof(CCDS_ChangableWheels).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Scenes.Register();
        SceneManager.LoadScene("city");
        EngineHost.Step();
        gameplay = CCDS_GameplayManager.Instance;
        player = gameplay.player;
    }
}
