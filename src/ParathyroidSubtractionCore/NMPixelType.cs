namespace ParathyroidSubtractionCore
{
    /// <summary>
    /// The pixel layouts the module caches and subtracts: 8 or 16 bits, signed or unsigned.
    /// </summary>
    public enum NMPixelType
    {
        unknown,
        signed_single_byte,
        unsigned_single_byte,
        signed_double_byte,
        unsigned_double_byte
    }

    /// <summary>
    /// The OpenCV smoothing filters the module offers.
    /// </summary>
    public enum NMSmoothingAlgorithm
    {
        mean,
        median,
        gaussian
    }
}
