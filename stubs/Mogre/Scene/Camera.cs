// Stand-in for the Mogre renderer (Ogre3D for .NET): the camera (with Ogre's Frustum members merged in).
// Orientation handling, view and projection matrices and viewport rays follow Ogre's definitions.
using System;

namespace Mogre
{
    public enum PolygonMode
    {
        PM_POINTS = 1,
        PM_WIREFRAME = 2,
        PM_SOLID = 3,
    }

    /// <summary>
    /// A viewpoint. It looks down its local -Z with +Y up; yawing turns about the fixed world +Y
    /// axis, as Ogre's cameras do by default.
    /// </summary>
    public class Camera : MovableObject
    {
        Vector3 position = Vector3.ZERO;
        Quaternion orientation = Quaternion.IDENTITY;
        Radian fovY = new Radian(Math.PI / 4.0f);
        float nearDist = 100.0f;
        float farDist = 100000.0f;
        float aspect = 1.33333333333333f;
        // Ogre's cameras yaw about a fixed axis by default; the game never changes that.
        static readonly Vector3 yawFixedAxis = Vector3.UNIT_Y;
        PolygonMode polygonMode = PolygonMode.PM_SOLID;
        bool reflect;
        Plane reflectPlane;
        bool obliqueDepthProjection;
        Plane obliqueProjPlane;

        internal Camera(string name, SceneManager manager)
            : base(name, manager)
        {
        }

        public SceneManager SceneManager { get { return _manager; } }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public void SetPosition(float x, float y, float z)
        {
            position = new Vector3(x, y, z);
        }

        public Quaternion Orientation
        {
            get { return orientation; }
            set { orientation = SceneMath.Normalised(value); }
        }

        /// <summary>Where it looks (local -Z). Setting it keeps the fixed yaw axis up, as Ogre does; a zero vector is ignored.</summary>
        public Vector3 Direction
        {
            get { return orientation * -Vector3.UNIT_Z; }
            set
            {
                if (value == Vector3.ZERO)
                    return;
                Vector3 zAdjust = -value;
                zAdjust.Normalise();
                Vector3 xVec = yawFixedAxis.CrossProduct(zAdjust);
                xVec.Normalise();
                Vector3 yVec = zAdjust.CrossProduct(xVec);
                yVec.Normalise();
                Quaternion target = new Quaternion(xVec, yVec, zAdjust);
                SceneNode parent = ParentSceneNode;
                orientation = parent != null ? parent._derivedOrientation().Inverse() * target : target;
            }
        }

        public Vector3 Up { get { return orientation * Vector3.UNIT_Y; } }
        public Vector3 Right { get { return orientation * Vector3.UNIT_X; } }

        public Vector3 DerivedPosition
        {
            get
            {
                SceneNode parent = ParentSceneNode;
                if (parent == null)
                    return position;
                return parent._derivedOrientation() * SceneMath.Mul(parent._derivedScale(), position) + parent._derivedPosition();
            }
        }

        public Quaternion DerivedOrientation
        {
            get
            {
                SceneNode parent = ParentSceneNode;
                return parent == null ? orientation : parent._derivedOrientation() * orientation;
            }
        }

        public Vector3 DerivedDirection { get { return DerivedOrientation * -Vector3.UNIT_Z; } }

        public void Move(Vector3 vec)
        {
            position = position + vec;
        }

        /// <summary>Moves along the camera's own axes.</summary>
        public void MoveRelative(Vector3 vec)
        {
            position = position + orientation * vec;
        }

        /// <summary>Rotates about an axis in world space.</summary>
        public void Rotate(Vector3 axis, Radian angle)
        {
            rotate(new Quaternion(angle, axis));
        }

        void rotate(Quaternion q)
        {
            orientation = SceneMath.Normalised(SceneMath.Normalised(q) * orientation);
        }

        public void Yaw(Radian angle)
        {
            Rotate(yawFixedAxis, angle);
        }

        public void Pitch(Radian angle)
        {
            Rotate(orientation * Vector3.UNIT_X, angle);
        }

        public void LookAt(Vector3 target)
        {
            Direction = target - DerivedPosition;
        }

        public void LookAt(float x, float y, float z)
        {
            LookAt(new Vector3(x, y, z));
        }

        public Radian FOVy
        {
            get { return fovY; }
            set { fovY = value; }
        }

        public float NearClipDistance
        {
            get { return nearDist; }
            set
            {
                if (value <= 0)
                    throw new Exception("OGRE EXCEPTION(2:InvalidParametersException): Near clip distance must be greater than zero. in Frustum::setNearClipDistance");
                nearDist = value;
            }
        }

        /// <summary>0 means an infinite far plane.</summary>
        public float FarClipDistance
        {
            get { return farDist; }
            set { farDist = value; }
        }

        public float AspectRatio
        {
            get { return aspect; }
            set { aspect = value; }
        }

        public PolygonMode PolygonMode
        {
            get { return polygonMode; }
            set { polygonMode = value; }
        }

        /// <summary>Kept only: the stand-in does not draw, so the mirrored view is never used.</summary>
        public void EnableReflection(Plane p)
        {
            reflect = true;
            reflectPlane = p;
        }

        /// <summary>Kept only: the stand-in does not draw, so the clip plane is never used.</summary>
        public void EnableCustomNearClipPlane(Plane plane)
        {
            obliqueDepthProjection = true;
            obliqueProjPlane = plane;
        }

        /// <summary>The world-to-camera matrix (a fresh one).</summary>
        public Matrix4 ViewMatrix
        {
            get
            {
                Matrix3 rot = DerivedOrientation.ToRotationMatrix();
                Vector3 pos = DerivedPosition;
                Matrix4 m = new Matrix4();
                for (int r = 0; r < 3; r++)
                {
                    // The transposed rotation, and the position rotated back.
                    for (int c = 0; c < 3; c++)
                        m[r, c] = rot[c, r];
                    m[r, 3] = -(rot[0, r] * pos.x + rot[1, r] * pos.y + rot[2, r] * pos.z);
                }
                m[3, 3] = 1;
                return m;
            }
        }

        /// <summary>The perspective projection (OpenGL-style depth from -1 to 1, as Ogre's standard one), a fresh matrix.</summary>
        public Matrix4 ProjectionMatrix
        {
            get
            {
                float tanY = (float)System.Math.Tan(fovY.ValueRadians * 0.5f);
                float tanX = tanY * aspect;
                float halfW = tanX * nearDist;
                float halfH = tanY * nearDist;
                Matrix4 m = new Matrix4();
                m[0, 0] = nearDist / halfW;
                m[1, 1] = nearDist / halfH;
                if (farDist == 0)
                {
                    // Infinite far plane.
                    const float eps = 1e-6f;
                    m[2, 2] = eps - 1;
                    m[2, 3] = nearDist * (eps - 2);
                }
                else
                {
                    float invD = 1.0f / (farDist - nearDist);
                    m[2, 2] = -(farDist + nearDist) * invD;
                    m[2, 3] = -2 * (farDist * nearDist) * invD;
                }
                m[3, 2] = -1;
                return m;
            }
        }

        /// <summary>
        /// The world ray through a point of the viewport (0..1 from the left and from the top): it
        /// starts on the near plane and has a unit direction.
        /// </summary>
        public Ray GetCameraToViewportRay(float screenX, float screenY)
        {
            float tanY = (float)System.Math.Tan(fovY.ValueRadians * 0.5f);
            float tanX = tanY * aspect;
            float nx = 2.0f * screenX - 1.0f;
            float ny = 1.0f - 2.0f * screenY;
            Vector3 local = new Vector3(nx * tanX, ny * tanY, -1);
            Quaternion q = DerivedOrientation;
            Vector3 origin = DerivedPosition + q * (local * nearDist);
            Vector3 dir = q * local;
            dir.Normalise();
            return new Ray(origin, dir);
        }
    }
}
