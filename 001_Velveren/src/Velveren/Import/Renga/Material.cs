/*
 * Wraps a Renga material; HasMaterial checks for a missing material, and Color, Id and Name throw
 * NullReferenceException when it is missing.
 */
using NLog;
using Renga;

namespace Velveren.Import.Renga
{
    class Material
    {
        IMaterial im;

        public Color Color {
            get {
                return im.Color;
            }
        }

        public int Id { get { return this.im.Id; } }

        public string Name { get { return im.Name; } }

        public bool HasMaterial()
        {
            return this.im != null;
        }

        public Material(IMaterial im)
        {
            this.im = im;
        }
    }
}
