// The host's part, as MelonLoader and the game do it, and no more: it loads the registered mod,
// builds a small level from cube primitives, raises the level load, runs frames while the player
// walks over the snow, then ends the level and shuts the mod down, printing what it reads off the
// scene.
using BoneLib;
using FluidLab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

// FluidLab is loaded beside the mod, as from the game's mod folder.
Console.WriteLine($"Loaded {typeof(LiquidVolume).Assembly.GetName().Name}.");
MelonHost.Load(typeof(BoneWinter.BoneWinterMod).Assembly);

Transform rig = null;
Hooking.LoadLevel("Winter example", () =>
{
    Cube("Ground", new(0, -.5f, 0), new(40, 1, 40));
    // A roof on four posts over part of the ground.
    foreach ((float x, float z) in new[] { (5.2f, 5.2f), (10.8f, 5.2f), (5.2f, 10.8f), (10.8f, 10.8f) }) Cube("Post", new(x, 1.5f, z), new(.3f, 3, .3f));
    Cube("Roof", new(8, 3.1f, 8), new(6, .2f, 6));
    Cube("Crate", new(-4, .25f, 3), new(.5f, .5f, .5f)).AddComponent<Rigidbody>().mass = 20;
    // A pond of FluidLab water with one box trigger.
    GameObject pond = new("Pond");
    pond.transform.position = new(-10, .25f, -10);
    BoxCollider trigger = pond.AddComponent<BoxCollider>();
    trigger.size = new(4, .5f, 4);
    trigger.isTrigger = true;
    LiquidVolume water = pond.AddComponent<LiquidVolume>();
    water.Density = 1000;
    water.size.Set(new(4, .5f, 4));
    // The player rig, with its grounded foot collider on a layer of its own.
    GameObject player = new("Player rig");
    rig = player.transform;
    rig.position = new(-3, 0, -1);
    Player.RigManager = player.AddComponent<RigManager>();
    Player.PhysicsRig = player.AddComponent<PhysicsRig>();
    GameObject foot = new("Foot") { layer = 8 };
    foot.transform.SetParent(rig, false);
    foot.transform.position = new(-3, .05f, -1);
    foot.AddComponent<BoxCollider>().size = new(.3f, .1f, .3f);
    Player.PhysicsRig._football = foot.GetComponent<BoxCollider>();
    Player.PhysicsRig.physG = foot.AddComponent<PhysGrounder>();
    Player.PhysicsRig.physG.isGrounded = true;
});

// The snow is built over several frames after the level load; then the player walks 6 m along +X.
for (int frame = 0; frame < 120; frame++) MelonHost.RunFrame();
for (int frame = 0; frame < 360; frame++)
{
    rig.position += new Vector3(6 / 360f, 0, 0);
    MelonHost.RunFrame();
}

Mesh[] overlays = Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "Snow overlay").Select(f => f.sharedMesh).ToArray();
Console.WriteLine($"Snow overlay: {overlays.Length} chunks, {overlays.Sum(m => m.vertexCount)} vertices, " +
    $"{overlays.Sum(m => m.colors32.Count(c => c.r < 255))} of them pressed by prints.");
Console.WriteLine($"Live snowflakes: {Object.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount)}.");
Console.WriteLine($"Ice sheets: {Object.FindObjectsOfType<GameObject>().Count(o => o.name == "BoneWinter ice sheet")}.");

Hooking.UnloadLevel();
MelonHost.Quit();

static GameObject Cube(string name, Vector3 position, Vector3 scale)
{
    GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
    cube.name = name;
    cube.transform.position = position;
    cube.transform.localScale = scale;
    return cube;
}
