using System.Globalization;
using System.Numerics;

namespace ZalvaRa.Core.Crypto.Jose;

/// <summary>
/// The NIST P-256 curve's prime and coefficient, fixed by the standard,
/// parsed once.
/// </summary>
public static class P256
{
    /// <summary>
    /// The field prime p, with a leading zero so the hex parse reads it as positive.
    /// </summary>
    private static readonly BigInteger _p =
        BigInteger.Parse("0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF",
                         NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The curve coefficient b, with a leading zero so the hex parse reads it as positive.
    /// </summary>
    private static readonly BigInteger _b =
        BigInteger.Parse("05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B",
                         NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// One affine coordinate, big-endian, as RFC 7518 fixes the encoding.
    /// </summary>
    public const int CoordinateLength = 32;

    /// <summary>
    /// Whether (<paramref name="x"/>, <paramref name="y"/>) lies on the
    /// curve.
    /// </summary>
    /// <remarks>
    /// The origin fails the equation, so the caller never has to
    /// reject it separately.
    /// </remarks>
    public static bool IsOnCurve(ReadOnlySpan<byte> x, ReadOnlySpan<byte> y)
    {
        // Coordinates must be exactly 32 bytes; a shorter encoding without leading zeros is
        // refused rather than padded.
        if (x.Length != CoordinateLength || y.Length != CoordinateLength)
        {
            return false;
        }
        BigInteger px = new BigInteger(x, isUnsigned: true, isBigEndian: true);
        BigInteger py = new BigInteger(y, isUnsigned: true, isBigEndian: true);
        // Coordinates must be reduced modulo p; otherwise x and x + p would both pass as the same
        // point.
        if (px >= _p || py >= _p)
        {
            return false;
        }
        BigInteger quad = BigInteger.ModPow(py, 2, _p);
        // Checks y² = x³ − 3x + b (mod p), the short Weierstrass form with a = −3.
        BigInteger cube = (BigInteger.ModPow(px, 3, _p) - 3 * px + _b) % _p;
        // BigInteger remainder keeps the sign of the dividend, and −3x can make it negative.
        if (cube < 0)
        {
            cube += _p;
        }
        return quad == cube;
    }
}
