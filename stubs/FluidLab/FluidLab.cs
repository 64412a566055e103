// Stand-in for the FluidLab mod's liquid volumes, an assembly of its own named FluidLab.
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;

namespace FluidLab;

/// <summary>A liquid box: center and size in the volume's local space.</summary>
public sealed class LiquidVolume : MonoBehaviour
{
    public Il2CppValueField<Vector3> center = new(), size = new();
    public float Density { get; set; }
    public string AmbienceBarcode { get; set; }
    public string SplashVFXBarcode { get; set; }
    public string SplashSFXBarcode { get; set; }

    void OnEnable() { }
}

public sealed class FlowVolume : MonoBehaviour { }
