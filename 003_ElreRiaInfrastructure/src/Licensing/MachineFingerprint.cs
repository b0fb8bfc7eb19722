using System.Security.Cryptography;
using System.Text;

namespace ElreRia.Licensing;

/// <summary>Short code of this PC, sent to the seller to get a licence bound to it.</summary>
public static class MachineFingerprint
{
    public static string Compute()
    {
        var facts = string.Join('|', Environment.MachineName, Environment.ProcessorCount,
            Environment.OSVersion.Platform, Environment.SystemDirectory, Environment.Is64BitOperatingSystem);
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts)))[..16];
        return string.Join('-', hex.Chunk(4).Select(c => new string(c)));
    }
}
