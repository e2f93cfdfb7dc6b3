using CloudServer.Data;
using CloudServer.Helpers;

namespace CloudServer.Desktop;

/// <summary>
/// <c>--desktop-cert-create &lt;path&gt;</c>: writes the cloud's licence public key (PEM), which a desktop instance
/// reads from <c>Desktop:PublicKeyPath</c> to verify the leases the cloud signs (<see cref="OfflineLeasePolicy"/>).
/// Reads the cloud database from <c>ConnectionStrings__C_str</c>; the key is made there on the cloud's first start.
/// </summary>
public static class DesktopCertificate
{
    public static void Create(string path)
    {
        if (File.Exists(path)) throw new IOException("Desktop certificate target already exists");
        var config = new ConfigurationBuilder().AddEnvironmentVariables().Build();
        var connection = config.GetConnectionString("C_str") ?? throw new InvalidOperationException("ConnectionStrings:C_str is required");
        using var db = new CloudDb(new DbContextOptionsBuilder<CloudDb>().UseNpgsql(connection).Options, config);
        using (var tx = db.Database.BeginTransaction())
        {
            db.Database.ExecuteSqlRaw("SELECT pg_advisory_xact_lock(724913602)");
            var pem = LicenseSigner.Load(db).PublicKeyPem;
            tx.Commit();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, pem);
        }
        Console.WriteLine("Desktop certificate written: " + path);
    }
}
