namespace Velveren.Geometry
{
    /// <summary>
    /// Цвет. Задается в диапазоне 0 -> 65535
    /// </summary>
    [Serializable]
    public struct Color
    {
        /// <summary>
        /// Red
        /// </summary>
        public ushort Red { readonly get; set; }

        /// <summary>
        /// Green
        /// </summary>
        public ushort Green { readonly get; set; }

        /// <summary>
        /// Blue
        /// </summary>
        public ushort Blue { readonly get; set; }

        /// <summary>
        /// Alpha
        /// </summary>
        public ushort Alpha { readonly get; set; }

        /// <summary>
        /// Scales a 0..1 float by 255, so 1.0 gives 255 and 0.5 gives 127, even though the stored
        /// range allows up to 65535. Values outside 0..1 wrap when cast.
        /// </summary>
        ushort Ftu(float f) => (ushort)(f * 255);

        /// <summary>
        /// Inicializes a new instance of the <see cref="Color"/> struct.
        /// </summary>
        public Color(ushort red, ushort green, ushort blue, ushort alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        /// <summary>
        /// Inicializes a new instance of the <see cref="Color"/> struct.
        /// </summary>
        public Color(float red, float green, float blue, float alpha)
        {
            // A struct constructor must assign every field before it calls an instance method such
            // as Ftu.
            Red = 0;
            Green = 0;
            Blue = 0;
            Alpha = 0;

            Red = Ftu(red);
            Green = Ftu(green);
            Blue = Ftu(blue);
            Alpha = Ftu(alpha);
        }

        /// <summary>
        /// Inicializes a new instance of the <see cref="Color"/> struct.
        /// </summary>
        public Color(float[] rgba)
        {
            Red = 0;
            Blue = 0;
            Green = 0;
            Alpha = 0;

            if (rgba == null)
                throw new Exception("RGBA не может быть NULL");

            // The array needs at least four elements, or an IndexOutOfRangeException is thrown.
            Red = Ftu(rgba[0]);
            Green = Ftu(rgba[1]);
            Blue = Ftu(rgba[2]);
            Alpha = Ftu(rgba[3]);
        }

        /// <summary>
        /// Inicializes a new instance of the <see cref="Color"/> struct.
        /// </summary>
        public Color(int[] rgba)
        {
            if (rgba == null)
                throw new Exception("RGBA не может быть NULL");

            // Unchecked casts: a value outside 0..65535 wraps, so -1 becomes 65535.
            Red = (ushort)rgba[0];
            Green = (ushort)rgba[1];
            Blue = (ushort)rgba[2];
            Alpha = (ushort)rgba[3];
        }
    }
}
