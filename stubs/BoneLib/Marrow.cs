// Stand-in for the game's own rig and entity types: plain components that the host sets up.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : MonoBehaviour { }

    public sealed class PhysicsRig : MonoBehaviour
    {
        public PhysGrounder physG;
        public Collider _football;
    }

    public sealed class PhysGrounder : MonoBehaviour
    {
        public bool isGrounded;
    }

    public sealed class Hand : MonoBehaviour
    {
        /// <summary>What the hand holds, or null.</summary>
        public GameObject attachedObject;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : MonoBehaviour { }
}
