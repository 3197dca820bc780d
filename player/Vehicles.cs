/*
 * Builds the vehicle prefabs in code. Car and TrafficCar each raise EngineHost.BuildingAssets
 * before creating anything and lower it only just before returning, so every object made in
 * between, including the customizer's parts and wheel models, is built while the flag is up. Car
 * lays out a rigidbody with its controller, a box body, axles that point at their wheel colliders,
 * lamps, add-ons, damage parts and the customizer, through the Child, Part, Wheel and Lamp
 * helpers. BoxMesh supplies every box shape; a finer grid gives the damage code vertices to move.
 * Child is public because scene builders also use it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vehicle prefabs built in code, as the prefab files would hold them: body mesh (a plain box as placeholder art),
/// four wheels, drivetrain, lights, damage, deformation, damage mechanics, light cones and customizer.
/// </summary>
public static class Vehicles
{
    /// <summary>Builds a car prefab: an asset, never woken, that Instantiate copies.</summary>
    public static RCCP_CarController Car(string name)
    {
        EngineHost.BuildingAssets = true;
        var root = new GameObject(name);
        Rigidbody rigid = root.AddComponent<Rigidbody>();
        // The centre of mass sits 0.1 m below the root's origin.
        rigid.mass = 1350f;
        rigid.centerOfMass = new Vector3(0f, -0.1f, 0f);
        RCCP_CarController car = root.AddComponent<RCCP_CarController>();
        root.AddComponent<Photon.Pun.PhotonView>();

        GameObject body = Child(root, "Body");
        body.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        // With n = 6 each face is a 6 x 6 grid, so the body has 294 vertices that the damage code
        // can move.
        body.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(1.8f, 0.9f, 4.2f), 6);
        body.AddComponent<MeshRenderer>();
        body.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.9f, 4.2f);

        Child(root, "HoodCamera").transform.localPosition = new Vector3(0f, 1.1f, 0.8f);
        Child(root, "WheelCamera").transform.localPosition = new Vector3(-1.1f, 0.4f, 0.6f);
        Child(root, "Inputs").AddComponent<RCCP_Input>();
        Child(root, "Engine").AddComponent<RCCP_Engine>();
        Child(root, "Gearbox").AddComponent<RCCP_Gearbox>();
        Child(root, "Stability").AddComponent<RCCP_Stability>();
        Child(root, "AeroDynamics").AddComponent<RCCP_AeroDynamics>();

        GameObject axles = Child(root, "Axles");
        axles.AddComponent<RCCP_Axles>();
        // The front axle steers and brakes harder (3000); the rear axle drives, takes the
        // handbrake and brakes with 2000. Each axle gets its two wheels below.
        RCCP_Axle front = Child(axles, "Axle_Front").AddComponent<RCCP_Axle>();
        RCCP_Axle rear = Child(axles, "Axle_Rear").AddComponent<RCCP_Axle>();
        front.isSteer = true;
        front.maxBrakeTorque = 3000f;
        rear.isPower = true;
        rear.isHandbrake = true;
        rear.maxBrakeTorque = 2000f;
        GameObject wheels = Child(root, "Wheels");
        // The wheels sit 0.8 m to each side and 1.35 m ahead of and behind the centre. Each
        // collider is returned by Wheel and stored on its axle.
        front.leftWheelCollider = Wheel(wheels, "Wheel_FL", new Vector3(-0.8f, 0f, 1.35f));
        front.rightWheelCollider = Wheel(wheels, "Wheel_FR", new Vector3(0.8f, 0f, 1.35f));
        rear.leftWheelCollider = Wheel(wheels, "Wheel_RL", new Vector3(-0.8f, 0f, -1.35f));
        rear.rightWheelCollider = Wheel(wheels, "Wheel_RR", new Vector3(0.8f, 0f, -1.35f));

        GameObject lights = Child(root, "Lights");
        lights.AddComponent<RCCP_Lights>();
        // The lamps sit on the body's end faces: the body is 4.2 m long, so its ends are at z =
        // ±2.1.
        Lamp(lights, "Headlight_L", new Vector3(-0.6f, 0.6f, 2.1f), RCCP_Light.LightType.Headlight);
        Lamp(lights, "Headlight_R", new Vector3(0.6f, 0.6f, 2.1f), RCCP_Light.LightType.Headlight);
        Lamp(lights, "Brakelight_L", new Vector3(-0.6f, 0.6f, -2.1f), RCCP_Light.LightType.Brakelight);
        Lamp(lights, "Brakelight_R", new Vector3(0.6f, 0.6f, -2.1f), RCCP_Light.LightType.Brakelight);

        GameObject addons = Child(root, "OtherAddons");
        addons.AddComponent<RCCP_OtherAddons>();
        Child(addons, "FuelTank").AddComponent<RCCP_FuelTank>();
        Child(addons, "Nos").AddComponent<RCCP_Nos>();

        // Only the body dents; the customizer's parts stay as they are.
        Child(root, "Damage").AddComponent<RCCP_Damage>().meshFilters = new[] { body.GetComponent<MeshFilter>() };
        // The deformation solver, the damage mechanics and the light cones come after the damage
        // part, the lights and the body they act on.
        Child(root, "DeformationSolver").AddComponent<RCCP_DeformationSolver>();
        Child(root, "DamageMechanics").AddComponent<RCCP_DamageMechanics>();
        root.AddComponent<RCCP_LightCones>();
        // The customizer is built before the flag is lowered, so its parts and wheel models are
        // made under the same flag as the rest of the car.
        Customizer(root);
        EngineHost.BuildingAssets = false;
        return car;
    }

    /// <summary>
    /// The car's customizer with its managers: the four upgrades, a decal slot on each side of the body, a neon
    /// plate under it, two spoilers and two sirens (hidden until chosen) and two wheel choices, all plain boxes.
    /// </summary>
    private static void Customizer(GameObject root)
    {
        // Every part below is placed against the car body: 1.8 x 0.9 x 4.2 m, centred 0.6 m up.
        // That puts its faces at x = ±0.9, z = ±2.1 and y = 0.15 to 1.05.
        GameObject customizer = Child(root, "Customizer");
        customizer.AddComponent<RCCP_Customizer>();

        GameObject upgrades = Child(customizer, "Upgrades");
        upgrades.AddComponent<RCCP_VehicleUpgrade_UpgradeManager>();
        upgrades.AddComponent<RCCP_VehicleUpgrade_Engine>();
        upgrades.AddComponent<RCCP_VehicleUpgrade_Handling>();
        upgrades.AddComponent<RCCP_VehicleUpgrade_Brake>();
        upgrades.AddComponent<RCCP_VehicleUpgrade_Speed>();

        RCCP_VehicleUpgrade_DecalManager decals = Child(customizer, "Decals").AddComponent<RCCP_VehicleUpgrade_DecalManager>();
        // The decals sit 0.01 m outside each body face (±2.11 and ±0.91), with a depth of 0.01 m.
        // The four renderers share the three materials listed after them.
        decals.decals = new Renderer[] {
            Part(decals.gameObject, "Decal_Front", new Vector3(0f, 0.6f, 2.11f), new Vector3(1f, 0.5f, 0.01f)).GetComponent<Renderer>(),
            Part(decals.gameObject, "Decal_Back", new Vector3(0f, 0.6f, -2.11f), new Vector3(1f, 0.5f, 0.01f)).GetComponent<Renderer>(),
            Part(decals.gameObject, "Decal_Left", new Vector3(-0.91f, 0.6f, 0f), new Vector3(0.01f, 0.5f, 2f)).GetComponent<Renderer>(),
            Part(decals.gameObject, "Decal_Right", new Vector3(0.91f, 0.6f, 0f), new Vector3(0.01f, 0.5f, 2f)).GetComponent<Renderer>()
        };
        decals.materials = new[] { Material("Decal 1"), Material("Decal 2"), Material("Decal 3") };

        RCCP_VehicleUpgrade_NeonManager neon = Child(customizer, "Neon").AddComponent<RCCP_VehicleUpgrade_NeonManager>();
        // The neon plate sits at y = 0.12, just under the body's underside at 0.15.
        neon.neon = Part(neon.gameObject, "Neon_Plate", new Vector3(0f, 0.12f, 0f), new Vector3(1.6f, 0.01f, 3.8f)).GetComponent<Renderer>();
        neon.materials = new[] { Material("Neon Blue"), Material("Neon Red"), Material("Neon Green") };

        RCCP_VehicleUpgrade_SpoilerManager spoilers = Child(customizer, "Spoilers").AddComponent<RCCP_VehicleUpgrade_SpoilerManager>();
        // The spoilers sit above the roof at the back. The second is higher and wider than the
        // first.
        spoilers.spoilers = new[] {
            Part(spoilers.gameObject, "Spoiler_0", new Vector3(0f, 1.2f, -1.9f), new Vector3(1.6f, 0.05f, 0.3f)),
            Part(spoilers.gameObject, "Spoiler_1", new Vector3(0f, 1.35f, -1.9f), new Vector3(1.7f, 0.05f, 0.4f))
        };

        RCCP_VehicleUpgrade_SirenManager sirens = Child(customizer, "Sirens").AddComponent<RCCP_VehicleUpgrade_SirenManager>();
        // The sirens are 0.15 m tall and centred at 1.12 m, so each rests on the roof at about
        // 1.05 m.
        sirens.sirens = new[] {
            Part(sirens.gameObject, "Siren_0", new Vector3(0f, 1.12f, 0f), new Vector3(1.2f, 0.15f, 0.25f)),
            Part(sirens.gameObject, "Siren_1", new Vector3(0f, 1.12f, 0.3f), new Vector3(0.4f, 0.15f, 0.25f))
        };

        RCCP_VehicleUpgrade_WheelManager wheels = Child(customizer, "Wheels").AddComponent<RCCP_VehicleUpgrade_WheelManager>();
        // The wheel models are 0.68 m high and deep, twice the colliders' 0.34 m radius. They
        // differ only in width.
        wheels.wheels = new[] { WheelModel("Wheel Model 0", 0.22f), WheelModel("Wheel Model 1", 0.3f) };
    }

    /// <summary>A hidden box part under the parent: the placeholder art of a decal, neon, spoiler or siren.</summary>
    private static GameObject Part(GameObject parent, string name, Vector3 localPosition, Vector3 size)
    {
        GameObject go = Child(parent, name);
        go.transform.localPosition = localPosition;
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size, 1);
        go.AddComponent<MeshRenderer>();
        // Each part starts inactive. It shows only once the customizer's manager turns it on.
        go.SetActive(false);
        return go;
    }

    /// <summary>A wheel model prefab of that width: a box as big as the wheel.</summary>
    private static GameObject WheelModel(string name, float width)
    {
        // The model is made without a parent, so it stays out of the car's hierarchy.
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(width, 0.68f, 0.68f), 1);
        go.AddComponent<MeshRenderer>();
        return go;
    }

    private static Material Material(string name)
    {
        // Each call makes a new Material with that name, so no two slots share one.
        return new Material(Shader.Find("Standard")) { name = name };
    }

    /// <summary>Builds a traffic car prefab with its network view and sync, four wheels and headlights.</summary>
    public static RTC_CarController TrafficCar(string name)
    {
        EngineHost.BuildingAssets = true;
        var root = new GameObject(name);
        root.AddComponent<Rigidbody>().mass = 1200f;
        RTC_CarController car = root.AddComponent<RTC_CarController>();
        GameObject body = Child(root, "Body");
        body.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        body.AddComponent<MeshFilter>().sharedMesh = BoxMesh(new Vector3(1.7f, 0.9f, 4f), 1);
        car.bodyRenderer = body.AddComponent<MeshRenderer>();
        body.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Body")) { name = "Body" };
        body.AddComponent<BoxCollider>().size = new Vector3(1.7f, 0.9f, 4f);
        car.wheels = new RTC_CarController.Wheel[4];
        // Wheel i goes left when i is even and to the front when i < 2. That gives the order
        // front-left, front-right, rear-left, rear-right. The front pair steers and the rear pair
        // drives.
        for (int i = 0; i < 4; i++) {
            GameObject wheel = Child(root, "Wheel_" + i);
            wheel.transform.localPosition = new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0f, i < 2 ? 1.3f : -1.3f);
            WheelCollider collider = wheel.AddComponent<WheelCollider>();
            collider.radius = 0.34f;
            // The visible model is an empty child at the wheel's origin.
            car.wheels[i] = new RTC_CarController.Wheel { wheelCollider = collider, wheelModel = Child(wheel, "Model").transform, isSteering = i < 2, isTraction = i >= 2 };
        }
        // Only one light, at the root's origin, serves as the headlights.
        car.headlights = new[] { Child(root, "Headlight").AddComponent<Light>() };
        root.AddComponent<Photon.Pun.PhotonView>();
        root.AddComponent<RTC_CarControllerPhotonSync>();
        EngineHost.BuildingAssets = false;
        return car;
    }

    /// <summary>A child GameObject at the parent's origin.</summary>
    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // Passing false keeps the local transform unchanged, so the child lands at the parent's
        // origin whatever the parent's world pose.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static RCCP_WheelCollider Wheel(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = Child(parent, name);
        go.transform.localPosition = localPosition;
        WheelCollider collider = go.AddComponent<WheelCollider>();
        collider.radius = 0.34f;
        collider.suspensionDistance = 0.3f;
        // The RCCP wheel is added after the WheelCollider it sits on. Its model child is named
        // after the wheel, for example Wheel_FL_Model.
        RCCP_WheelCollider wheel = go.AddComponent<RCCP_WheelCollider>();
        wheel.wheelModel = Child(go, name + "_Model").transform;
        return wheel;
    }

    private static void Lamp(GameObject parent, string name, Vector3 localPosition, RCCP_Light.LightType type)
    {
        GameObject go = Child(parent, name);
        go.transform.localPosition = localPosition;
        go.AddComponent<Light>();
        // Every lamp has intensity 2 and differs only in its type and position.
        RCCP_Light lamp = go.AddComponent<RCCP_Light>();
        lamp.lightType = type;
        lamp.intensity = 2f;
    }

    /// <summary>A box mesh centred on the origin, each face a grid of n x n quads, so that it can dent.</summary>
    public static Mesh BoxMesh(Vector3 size, int n)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        Vector3 h = size * 0.5f;
        Vector3[] normals = { Vector3.right, -Vector3.right, Vector3.up, Vector3.down, Vector3.forward, -Vector3.forward };
        foreach (Vector3 normal in normals) {
            // For the up and down faces u is the x axis; for the other faces it is y. Then v =
            // normal × u completes the face's frame. For example, on the +x face u is up and v is
            // (0, 0, 1).
            Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(normal, u);
            int start = vertices.Count;
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++) {
                    // p lies on the face of the unit cube ±1 and is then scaled by the half-size.
                    // For example, i = j = 0 on the +x face gives (1, -1, -1) · h, a corner of the
                    // box.
                    Vector3 p = normal + u * (2f * i / n - 1f) + v * (2f * j / n - 1f);
                    vertices.Add(Vector3.Scale(p, h));
                }
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++) {
                    // The grid is stored row by row, n + 1 vertices per row, so a + n + 1 is the
                    // vertex just above a. Each quad becomes two triangles. With n = 1, a face has
                    // 4 vertices and 2 triangles, and the whole box has 24 vertices and 12
                    // triangles.
                    int a = start + j * (n + 1) + i;
                    triangles.AddRange(new[] { a, a + n + 1, a + 1, a + 1, a + n + 1, a + n + 2 });
                }
        }
        // Each face keeps its own vertices, even along shared edges. Because of this,
        // RecalculateNormals gives each face flat normals instead of blending them across the
        // edges.
        var mesh = new Mesh { name = "Box", vertices = vertices.ToArray() };
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        return mesh;
    }
}
