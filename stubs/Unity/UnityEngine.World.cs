// Stand-in for Unity's 3D world services (UnityEngine): cameras, colliders, layers and physics queries; no physics, a query hits nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        /// <summary>
        /// The first active camera of any kind counts here, while Unity returns one tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => StandInLoop.LiveObjects().Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.isActiveAndEnabled);
    }

    public partial class Collider : Component { }

    public partial class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }

    public partial struct RaycastHit
    {
        public Vector3 point;
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public partial struct LayerMask
    {
        private static readonly List<string> layers = new List<string>();

        private static int Layer(string layerName)
        {
            if (!layers.Contains(layerName))
            {
                layers.Add(layerName);
            }
            return layers.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | (1 << Layer(n)));
    }

    public static partial class Physics
    {
        /// <summary>
        /// Raycast and CheckCapsule always report no hit here, while Unity tests them against the
        /// scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
    }

    public enum KeyCode
    {
        Escape = 27
    }
}
