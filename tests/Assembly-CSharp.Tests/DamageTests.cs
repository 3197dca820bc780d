/*
 * Checks the demo car's body damage: a run into the wall dents the front within maximumDamage, a
 * repair brings every vertex back, and the damage mechanics heat, cut torque, flatten tyres, start
 * a fire and stop the engine as front health falls. HitTheWall moves the car to a start point and
 * holds the throttle until DamageStamp changes, Dent measures the largest vertex offset of the
 * first mesh filter against its stored original, and Repair sets repairNow and waits for the
 * OnRCCPRepaired event. The evented field is shared by Repair and the fire test to see which car
 * an event carried.
 */
using UnityEngine;
using Xunit;

/// <summary>V3: a hit on the wall dents the body within maximumDamage and a repair restores it; V5: the damage mechanics.</summary>
public class DamageTests : DemoTest
{
    private RCCP_CarController evented;

    public DamageTests()
    {
        // Auto-triggering is turned off so no slow-motion shot starts on these hits.
        RCCP_CrashCamera.Instance.autoTrigger = false;
    }

    /// <summary>Drives at the wall from fromZ (at the speed the car has) until it is hit again.</summary>
    private void HitTheWall(float fromZ)
    {
        // DamageStamp counts hits; the loop stops on the first step after it changes.
        int stamp = car.Damage.DamageStamp;
        RCCP.Transport(car, new Vector3(0f, 0.55f, fromZ), Quaternion.identity, false);
        Input.Hold(KeyCode.UpArrow);
        // At most 900 frames of throttle; the assertion after it fails if the car never hit.
        for (int i = 0; i < 900 && car.Damage.DamageStamp == stamp; i++)
            EngineHost.Step();
        Input.Release(KeyCode.UpArrow);
        Assert.True(car.Damage.DamageStamp > stamp);
    }

    /// <summary>The furthest a vertex of the body mesh is from where it was authored.</summary>
    private float Dent()
    {
        // Both arrays are read index by index, so they must hold the same number of vertices.
        Vector3[] now = car.Damage.meshFilters[0].sharedMesh.vertices, authored = car.Damage.originalMeshData[0].meshVerts;
        float dent = 0f;
        for (int i = 0; i < now.Length; i++)
            dent = Mathf.Max(dent, Vector3.Distance(now[i], authored[i]));
        return dent;
    }

    private void Repair()
    {
        // Records the car the repaired event names, so the assertion proves the repair was for
        // this car.
        RCCP_Events.OnRCCPRepaired += c => evented = c;
        car.Damage.repairNow = true;
        // Three seconds for the repair to finish and raise its event.
        EngineHost.Run(3f);
        Assert.Same(car, evented);
    }

    [Fact]
    public void DrivingIntoTheWallDentsTheFrontAndRepairRestoresIt()
    {
        car.Damage.maximumDamage = 0.2f;
        HitTheWall(0f);
        EngineHost.Run(1f);
        // The dent is at least 5 cm and no more than maximumDamage 0.2, with 1e-4 allowed for
        // float error.
        Assert.InRange(Dent(), 0.05f, 0.2f + 1e-4f);
        // Only the front zone loses health; the rear stays at 1.
        Assert.True(car.Damage.GetZoneHealth(RCCP_DamageZone.Front) < 0.5f && car.Damage.GetZoneHealth(RCCP_DamageZone.Rear) == 1f);

        Repair();
        Assert.Equal(0f, Dent());
        Assert.Equal(1f, car.Damage.GetZoneHealth(RCCP_DamageZone.Front));
    }

    [Fact]
    public void WithoutTheSolverSlowBumpsLeaveNoDentAndHardHitsStopAtMaximumDamage()
    {
        // With the deformation solver off, damage goes through the other deformation path.
        car.DeformationSolver.enabled = false;
        car.Damage.maximumDamage = 0.1f;
        RCCP.Transport(car, new Vector3(0f, 0.55f, 56f), Quaternion.identity);
        // A push of 1.5 m/s for two seconds from z 56 must not register as a hit, so the stamp
        // stays 0.
        car.Rigid.linearVelocity = new Vector3(0f, 0f, 1.5f);
        EngineHost.Run(2f);
        Assert.Equal(0, car.Damage.DamageStamp);

        car.Damage.deformationRadius = 3f;
        HitTheWall(0f);
        // The first hit dents at least 5 cm but stays under the 0.1 cap.
        Assert.InRange(Dent(), 0.05f, 0.0999f);
        HitTheWall(45f);
        // The second hit drives the dent up to maximumDamage exactly, to four decimals, showing it
        // is clamped.
        Assert.Equal(0.1f, Dent(), 4);
    }

    [Fact]
    public void EngineZoneDamageHeatsCutsTorqueSetsFireKillsTheEngineAndRepairResets()
    {
        RCCP_DamageMechanics mechanics = car.DamageMechanics;
        // Low thresholds and short delays so a couple of hits reach leaking, fire and engine death
        // within the test.
        mechanics.leakThreshold = 0.25f;
        mechanics.fireIgnitionDelay = 1f;
        mechanics.fireToEngineDeathTime = 2f;
        RCCP_Events.OnRCCPCaughtFire += c => evented = c;

        HitTheWall(0f);
        RCCP.Transport(car, Vector3.up * 0.55f, Quaternion.identity);
        EngineHost.Run(2f);
        float health = car.Damage.GetZoneHealth(RCCP_DamageZone.Front);
        // After one hit the front health lies between the fire and overheat thresholds, 0.01
        // inside each.
        Assert.InRange(health, mechanics.fireHealthThreshold + 0.01f, mechanics.overheatHealthThreshold - 0.01f);
        Assert.True(mechanics.EngineHeat01 > 0f && !mechanics.IsOnFire && !car.AllWheelColliders[0].deflated);
        // The expected multiplier is curve(health) times (1 − heat × fade); for example 0.8 × (1 −
        // 0.5 × 0.4) = 0.64.
        float torque = mechanics.healthToTorqueCurve.Evaluate(health) * (1f - mechanics.EngineHeat01 * mechanics.overheatTorqueFade);
        Assert.Equal(torque, car.Engine.damageTorqueMultiplier, 3);

        HitTheWall(45f);
        RCCP.Transport(car, Vector3.up * 0.55f, Quaternion.identity);
        EngineHost.Run(1.5f);
        // 1.5 s passes fireIgnitionDelay of 1 s, so the car is burning, while the engine still
        // runs because death needs 2 s on fire.
        Assert.True(mechanics.IsOnFire && car.Engine.engineRunning && evented == car);
        // Wheels 0 and 1 go flat and wheel 2 does not.
        Assert.True(car.AllWheelColliders[0].deflated && car.AllWheelColliders[1].deflated && !car.AllWheelColliders[2].deflated);
        EngineHost.Run(2f);
        // Two more seconds reach fireToEngineDeathTime and stop the engine.
        Assert.False(car.Engine.engineRunning);

        // Cleared so the Assert.Same inside Repair checks the repaired event, not the earlier fire
        // event.
        evented = null;
        Repair();
        Assert.True(!mechanics.IsOnFire && car.Engine.engineRunning && mechanics.EngineHeat01 == 0f);
        // Repair puts the torque multiplier back to 1.
        Assert.Equal(1f, car.Engine.damageTorqueMultiplier);
    }
}
