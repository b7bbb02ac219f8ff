using Mogre;

namespace CreationEngine
{
    /// <summary>
    /// Moves a camera towards a wanted position and looks at a wanted target, closing the given
    /// share of the distance per 1/60 s (horizontal and vertical apart). A negative elapsed time
    /// snaps both at once.
    /// </summary>
    public class ExtendedCamera
    {
        private readonly Camera camera;
        private Vector3 target;

        public float TightnessXZ { get; set; }
        public float TightnessY { get; set; }

        public Camera Camera
        {
            get { return camera; }
        }

        public ExtendedCamera(Camera camera)
        {
            this.camera = camera;
            TightnessXZ = TightnessY = 0.1f;
        }

        public void Update(float elapsedTime, Vector3 cameraPosition, Vector3 targetPosition)
        {
            if (elapsedTime < 0)
            {
                camera.Position = cameraPosition;
                target = targetPosition;
            }
            else
            {
                float xz = Share(TightnessXZ, elapsedTime), y = Share(TightnessY, elapsedTime);
                Vector3 d = cameraPosition - camera.Position;
                camera.Position = camera.Position + new Vector3(d.x * xz, d.y * y, d.z * xz);
                target = target + (targetPosition - target) * xz;
            }
            camera.LookAt(target);
        }

        private static float Share(float tightness, float elapsedTime)
        {
            return 1 - (float)System.Math.Pow(1 - System.Math.Min(tightness, 1f), elapsedTime * 60);
        }
    }
}
