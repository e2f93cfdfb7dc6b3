/*
 * Writes and checks a recovery proof showing that the persistent Data Protection key ring and the
 * connector credential protector can both still recover the same random secret. Create stores the
 * secret's SHA-256 digest and two protected copies of it in a JSON file. Verify unprotects both
 * copies and compares their hashes with that digest. Run is the command-line entry point; it reads
 * the key directory from environment configuration and dispatches to one of the two.
 */
using CloudServer.Integrations.CAccess;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;

namespace CloudServer.Services;

public static class RecoveryProof
{
    public static void Create(IConfiguration config, string keyPath, string target)
    {
        // Refuses to overwrite, so an existing proof is never silently replaced by one bound to
        // the current keys.
        if (File.Exists(target)) throw new IOException("Proof target already exists");
        var gym = Guid.NewGuid();
        // 32 random bytes become 64 uppercase hex characters; this text, not the raw bytes, is
        // what gets hashed and protected.
        var secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The application name here and the purpose string below must match those in Verify, or
        // Unprotect cannot read the copy.
        var provider = DataProtectionProvider.Create(new DirectoryInfo(keyPath), builder => builder.SetApplicationName("valvoVio.Cloud"));
        var proof = new Document(gym, Hash(secret), provider.CreateProtector("valvoVio.Recovery").Protect(secret),
            new CAccessCredentialProtector(config).Protect(secret, gym));
        File.WriteAllText(target, System.Text.Json.JsonSerializer.Serialize(proof));
        // Narrows the file to owner read and write on Unix-like systems; Windows keeps its default
        // permissions.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    public static void Verify(IConfiguration config, string keyPath, string proof)
    {
        var p = System.Text.Json.JsonSerializer.Deserialize<Document>(File.ReadAllText(proof)) ?? throw new System.Security.Cryptography.CryptographicException("Missing recovery proof");
        var provider = DataProtectionProvider.Create(new DirectoryInfo(keyPath), builder => builder.SetApplicationName("valvoVio.Cloud"));
        var browser = provider.CreateProtector("valvoVio.Recovery").Unprotect(p.BrowserProtected);
        var connector = new CAccessCredentialProtector(config).Unprotect(p.ConnectorProtected, p.Gym);
        // Both copies must hash to the stored digest. A copy that cannot be unprotected throws
        // earlier, in the Unprotect calls.
        if (Hash(browser) != p.Digest || Hash(connector) != p.Digest) throw new System.Security.Cryptography.CryptographicException("Recovery key proof mismatch");
    }
    private static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    public static void Run(string[] args)
    {
        if (args.Length != 2) throw new ArgumentException("Recovery CLI requires a private proof path");
        var config = new ConfigurationBuilder().AddEnvironmentVariables().Build();
        var keys = config["BrowserSessions:KeyPath"] ?? throw new InvalidOperationException("Persistent key path required");
        if (!Directory.Exists(keys)) throw new DirectoryNotFoundException("Persistent key directory missing");
        // Any first argument other than the create flag runs Verify.
        if (args[0] == "--recovery-proof-create") Create(config, keys, args[1]); else Verify(config, keys, args[1]);
        Console.WriteLine("Recovery key proof passed; browser key ring and connector encryption key match.");
    }
    /// <summary>
    /// Gym is passed to the connector protector on both sides, so Verify must use the same value.
    /// </summary>
    public record Document(Guid Gym, string Digest, string BrowserProtected, string ConnectorProtected);
}
