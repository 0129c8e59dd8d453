/*
 * Wraps a Renga 3D camera so callers can read its position, focus point, up vector and fields of
 * view as Velveren points and doubles, and aim it with LookAt. Both constructors only resolve the
 * Renga camera. Every later read and the LookAt call go straight to that object, so nothing is
 * cached.
 */
using Velveren.Geometry;
using Renga;

namespace Velveren.Import.Renga
{
    public partial class Camera
    {
        private global::Renga.ICamera3D _camera;
        public Camera(object cam)
        {
            // The as cast leaves the field null when the argument is not an ICamera3D, and every
            // member then throws NullReferenceException.
            this._camera = cam as global::Renga.ICamera3D;
        }
        public Camera(IModelView ModelView)
        {
            // The model view must also implement IView3DParams; otherwise the cast yields null and
            // reading Camera throws here.
            this._camera = ((object)ModelView as global::Renga.IView3DParams).Camera;
        }

        public Velveren.Geometry.Point3D CameraPosition { 
            get 
            { 
                // Each read copies the coordinates into a new point, so editing the returned point
                // does not move the camera; use LookAt for that.
                Velveren.Geometry.Point3D p = new Velveren.Geometry.Point3D();
                p.X = this._camera.Position.X;
                p.Y = this._camera.Position.Y;
                p.Z = this._camera.Position.Z;
                return p;
            }
        }

        public Velveren.Geometry.Point3D TargetPosition
        {
            get
            {
                Velveren.Geometry.Point3D p = new Velveren.Geometry.Point3D();
                p.X = this._camera.FocusPoint.X;
                p.Y = this._camera.FocusPoint.Y;
                p.Z = this._camera.FocusPoint.Z;
                return p;
            }
        }

        public Velveren.Geometry.Point3D UpVector
        {
            get
            {
                Velveren.Geometry.Point3D p = new Velveren.Geometry.Point3D();
                p.X = this._camera.UpVector.X;
                p.Y = this._camera.UpVector.Y;
                p.Z = this._camera.UpVector.Z;
                return p;
            }
        }

        public double FovH { get { return _camera.FovHorizontal; } }

        public double FovV { get { return _camera.FovVertical; } }

        public void LookAt(Velveren.Geometry.Point3D cameraPosition, Velveren.Geometry.Point3D targetPosition, Velveren.Geometry.Point3D upVector)
        {
            global::Renga.FloatPoint3D target = new global::Renga.FloatPoint3D();
            global::Renga.FloatPoint3D camPos = new global::Renga.FloatPoint3D();
            global::Renga.FloatVector3D up = new global::Renga.FloatVector3D();
            target.X = targetPosition.X * 1.0f;
            target.Y = targetPosition.Y * 1.0f;
            target.Z = targetPosition.Z * 1.0f;
            camPos.X = cameraPosition.X * 1.0f;
            camPos.Y = cameraPosition.Y * 1.0f;
            camPos.Z = cameraPosition.Z * 1.0f;
            up.X = upVector.X * 1.0f;
            up.Y = upVector.Y * 1.0f;
            up.Z = upVector.Z * 1.0f;
            // The target is passed before the camera position here, the reverse of this method's
            // own parameter order.
            this._camera.LookAt(target, camPos, up);
        }


    }
}
