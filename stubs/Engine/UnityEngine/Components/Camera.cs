// Engine stand-in: the Camera component (projection between world, viewport and screen; nothing is drawn).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        // Vertical field of view in degrees.
        public float fieldOfView { get; set; } = 60f;

        // The first enabled camera tagged MainCamera, else any enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsOfType<Camera>();
                return cameras.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? cameras.FirstOrDefault();
            }
        }

        public float aspect
        {
            get { return (float)Screen.width / Screen.height; }
        }

        // Viewport: (0, 0) bottom left, (1, 1) top right; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = HalfHeightAt(local.z);
            return new Vector3(local.x / (2f * halfHeight * aspect) + 0.5f, local.y / (2f * halfHeight) + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }

        // The point at the screen position, position.z in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = HalfHeightAt(position.z);
            Vector3 local = new Vector3((position.x / Screen.width - 0.5f) * 2f * halfHeight * aspect,
                (position.y / Screen.height - 0.5f) * 2f * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }

        // Half the height of the view at the given distance in front of the camera.
        float HalfHeightAt(float distance)
        {
            return orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f) * distance;
        }

        // After the frame is drawn, each enabled camera sends OnPostRender to the scripts on its object.
        internal static void PostRenderAll()
        {
            foreach (Camera camera in FindObjectsOfType<Camera>())
            {
                foreach (MonoBehaviour b in camera.GetComponents<MonoBehaviour>())
                {
                    if (b.enabled && !b.destroyed)
                    {
                        PlayerLoop.Send(b, "OnPostRender");
                    }
                }
            }
        }
    }
}
