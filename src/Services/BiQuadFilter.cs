/*
 * Second-order IIR filter, configured as a peaking equaliser, that processes one float sample at a
 * time and keeps its own two-sample input and output history. ResponseDb gives the magnitude
 * response of the current coefficients at a frequency.
 */
namespace MineRex.Audio;

public class BiQuadFilter
{
    private double a0, a1, a2, b0, b1, b2;
    private double x1, x2, y1, y2;

    public static BiQuadFilter PeakingEQ(float sampleRate, float frequency, float q, float gainDb)
    {
        var filter = new BiQuadFilter();
        filter.SetPeakingEQ(sampleRate, frequency, q, gainDb);
        return filter;
    }

    public void SetPeakingEQ(float sampleRate, float frequency, float q, float gainDb)
    {
        // Below 0.01 dB the coefficients become an identity filter, so the output equals the
        // input.
        if (Math.Abs(gainDb) < 0.01f)
        {
            b0 = 1; b1 = 0; b2 = 0; a0 = 1; a1 = 0; a2 = 0;
            return;
        }

        // Linear amplitude from the dB gain. Example: +6 dB gives 10^(6/40) ≈ 1.41.
        double a = Math.Pow(10.0, gainDb / 40.0);
        double w0 = 2 * Math.PI * frequency / sampleRate;
        double alpha = Math.Sin(w0) / (2 * q);
        double cosw0 = Math.Cos(w0);

        b0 = 1 + alpha * a;
        b1 = -2 * cosw0;
        b2 = 1 - alpha * a;
        a0 = 1 + alpha / a;
        a1 = -2 * cosw0;
        a2 = 1 - alpha / a;

        // All coefficients are divided by a0 so that Transform and ResponseDb can treat a0 as 1.
        b0 /= a0; b1 /= a0; b2 /= a0;
        a1 /= a0; a2 /= a0;
        a0 = 1;
    }

    /// <summary>
    /// Returns the magnitude in dB at one frequency. The caller passes the cosine and sine of the
    /// angular frequency and of twice that frequency. The signs of the imaginary parts do not
    /// affect the result because they are squared.
    /// </summary>
    internal double ResponseDb(double cos1, double sin1, double cos2, double sin2)
    {
        double real = b0 + b1 * cos1 + b2 * cos2;
        double imaginary = b1 * sin1 + b2 * sin2;
        double denominatorReal = 1 + a1 * cos1 + a2 * cos2;
        double denominatorImaginary = a1 * sin1 + a2 * sin2;
        return 10 * Math.Log10((real * real + imaginary * imaginary) /
                               (denominatorReal * denominatorReal + denominatorImaginary * denominatorImaginary));
    }

    public float Transform(float inSample)
    {
        // Direct form I, using the previous two inputs and outputs.
        double ret = b0 * inSample + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;

        x2 = x1;
        x1 = inSample;
        y2 = y1;
        y1 = ret;

        // Zabezpieczenie przed NaN/Infinity (przepełnienie)
        if (double.IsNaN(ret) || double.IsInfinity(ret))
        {
            // A non-finite result clears the history, so later samples start from a clean state.
            x1 = x2 = y1 = y2 = 0;
            return inSample; // Przepuść niefiltrowaną próbkę
        }

        return (float)ret;
    }

    public void Reset()
    {
        x1 = x2 = y1 = y2 = 0;
    }
}
