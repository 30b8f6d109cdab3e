// Stand-in for UnityEngine.Camera: a perspective camera that projects world points to the pixels of its target (the screen, or the texture it draws into); nothing is rendered.
using System;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>The texture the camera draws into instead of the screen.</summary>
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture?.width ?? Screen.width;
        public int pixelHeight => targetTexture?.height ?? Screen.height;

        /// <summary>Pixels from the bottom left; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float h = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float aspect = pixelWidth / (float)pixelHeight;
            if (Math.Abs(local.z) < 1e-6f) return new Vector3(pixelWidth / 2f, pixelHeight / 2f, 0f);
            float x = (local.x / (local.z * h * aspect) + 1f) / 2f * pixelWidth;
            float y = (local.y / (local.z * h) + 1f) / 2f * pixelHeight;
            return new Vector3(x, y, local.z);
        }
    }
}
