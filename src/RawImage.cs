namespace DPUruNet
{
    /// <summary>
    /// Digital Persona Raw image object.
    /// </summary>
    public class RawImage
    {
        /// <summary>
        /// Width of the raw image, in pixels.
        /// </summary>
        public int Width
        {
            get;
            // Setters are private, so the values are fixed after construction. The contents of
            // Data can still change.
            private set;
        }

        /// <summary>
        /// Height of the raw image, in pixels.
        /// </summary>
        public int Height
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolution of the raw image, in DPI.
        /// </summary>
        public int DPI
        {
            get;
            private set;
        }

        /// <summary>
        /// Bits Per Pixel (BPP).
        /// </summary>
        public int BPP
        {
            get;
            private set;
        }

        /// <summary>
        /// The underlying raw image data.
        /// </summary>
        public byte[] Data
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a new instance of the RawImage.
        /// </summary>
        /// <param name="image_width">Width of the raw image, in pixels.</param>
        /// <param name="image_height">Height of the raw image, in pixels.</param>
        /// <param name="image_dpi">Resolution of the raw image, in DPI.</param>
        /// <param name="image_bpp">Bits Per Pixel (BPP).</param>
        /// <param name="image_data">The raw image data.</param>
        public RawImage(int image_width, int image_height, int image_dpi, int image_bpp, byte[] image_data)
        {
            // Values are stored as given, with no check that Data's length fits the dimensions.
            // For example, 320 × 360 at 8 BPP implies 115200 bytes.
            this.Width = image_width;
            this.Height = image_height;
            this.DPI = image_dpi;
            this.BPP = image_bpp;
            // The array is stored by reference, not copied, so later changes by the caller show
            // through Data.
            this.Data = image_data;
        }
    }
}
