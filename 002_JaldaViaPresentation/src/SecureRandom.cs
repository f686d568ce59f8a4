using System;
using System.Security.Cryptography;

namespace JaldaVia.Presentation {
// The Random that Visuals.NewRandom hands out: every draw comes from the system's
// cryptographic generator, so no seed can be guessed from earlier spins or rolls.
public sealed class SecureRandom : Random {
    public override int Next(int maxValue) { return maxValue <= 0 ? 0 : RandomNumberGenerator.GetInt32(maxValue); }
    public override int Next(int minValue, int maxValue) { return minValue >= maxValue ? minValue : RandomNumberGenerator.GetInt32(minValue, maxValue); }
}
}
