// Engine stand-in: Collider, BoxCollider, Physics.Raycast and RaycastHit (no colliders are simulated).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }

        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        // Nothing is simulated, so a ray hits nothing.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit();
            return false;
        }
    }
}
