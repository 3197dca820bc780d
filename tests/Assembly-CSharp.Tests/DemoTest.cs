using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The base of tests that run in the "demo" scene as the start builds it.</summary>
public abstract class DemoTest : EngineTest
{
    protected readonly RCCP_CarController car;

    protected DemoTest()
    {
        Scenes.Register();
        SceneManager.LoadScene("demo");
        car = RCCP_SceneManager.Instance.activePlayerVehicle;
        EngineHost.Run(1f);
    }
}
