// Does the game's part for the mod: a stand-in scene around the player, the mod loaded as the
// loader loads it, a level load and a few seconds of frames; then prints what the mod did.
using BoneLib.BoneMenu;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

BoneLib.Player.Head = new GameObject("Head").transform;
new GameObject("Main Camera").AddComponent<Camera>();

var props = new[]
{
    Prop("Crate (near)", 8f),
    Prop("Barrel (middle)", 30f),
    Prop("Chair (far)", 80f),
    Prop("Lamp (far, particles)", 90f),
    Prop("Table (far)", 100f),
    Prop("Statue (heavy kinematic)", 90f),
    Prop("Helmet (under [RigManager])", 90f),
};
props[3].AddComponent<ParticleSystem>();
var statue = props[5].GetComponentsInChildren<Rigidbody>(true)[0];
statue.isKinematic = true;
statue.mass = 500f;
props[6].transform.parent = new GameObject("[RigManager]").transform;

var mod = MelonMod.Load(typeof(FusOpt.Core).Assembly);
mod.OnSceneWasLoaded(1, "Lobby");
BoneLib.Hooking.RaiseLevelLoaded("Lobby");

for (var frame = 0; frame < 72 * 3; frame++)
{
    Time.unscaledDeltaTime = 1f / 72f;
    Time.unscaledTime += Time.unscaledDeltaTime;
    mod.OnUpdate();
}

var status = Page.Root.Find<Page>("FusOpt").Elements.Find(e => e.ElementName.StartsWith("FPS "));
System.Console.WriteLine();
System.Console.WriteLine("Status: " + status.ElementName);
foreach (var prop in props)
{
    var renderer = prop.GetComponentsInChildren<Renderer>(true)[0];
    var particles = prop.GetComponentsInChildren<ParticleSystem>(true);
    System.Console.WriteLine(
        $"{prop.name,-32} hidden {!renderer.enabled,-5}  shadowless {renderer.shadowCastingMode == ShadowCastingMode.Off,-5}  " +
        $"sleeping {prop.GetComponentsInChildren<Rigidbody>(true)[0].IsSleeping(),-5}" +
        (particles.Length > 0 ? $"  paused {particles[0].isPaused}" : ""));
}

// Each prop is a body with a renderer at a distance from the player, spawned into the session.
static GameObject Prop(string name, float distance)
{
    var go = new GameObject(name);
    go.transform.position = new Vector3(distance, 0f, 0f);
    go.AddComponent<Rigidbody>();
    go.AddComponent<Renderer>();
    PooleeUtilities.Spawn(go);
    return go;
}
