using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/");
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvalio-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string served, root;
    Process server;

    public LauncherTests()
    {
        served = Directory.CreateDirectory(Path.Combine(temp, "served")).FullName;
        root = CyvaLioUpdater.root = Directory.CreateDirectory(Path.Combine(temp, "data")).FullName;
    }

    public void Dispose()
    {
        if (server != null) { server.Kill(); server.WaitForExit(); }
        Directory.Delete(temp, true);
    }

    [Fact]
    public void UpdateCheckRefusesReleaseListSignedWithAnotherKey()
    {
        var manifest = Encoding.UTF8.GetBytes("{\"format\":1,\"sequence\":1}");
        File.WriteAllText(Path.Combine(served, "latest.json"), "{\"manifest\":\"" + Convert.ToBase64String(manifest) + "\",\"signature\":\"" + Convert.ToBase64String(Sign(manifest, out _)) + "\"}");
        Serve();
        Assert.Equal(1, CyvaLioUpdater.Run(new[] { "--verify-only", "--data-dir=" + root }));
        Assert.Contains("Update signature is invalid.", File.ReadAllText(Path.Combine(root, "launcher-error.txt")));
    }

    [Fact]
    public void UnknownArgumentReturnsTwoAndWritesNothing()
    {
        var fresh = Path.Combine(temp, "fresh");
        Assert.Equal(2, CyvaLioUpdater.Run(new[] { "--data-dir=" + fresh, "--unknown" }));
        Assert.False(Directory.Exists(fresh));
    }

    [Fact]
    public void DownloadFetchesArtifactInVerifiedBlocks()
    {
        var content = Bytes(5 * 512 * 1024, 1);
        var artifact = Describe(content);
        File.WriteAllBytes(Path.Combine(served, artifact.sha256 + ".zip"), content);
        Serve();
        var path = CyvaLioUpdater.Download(artifact, ".zip", "Downloading");
        Assert.Equal(Path.Combine(root, artifact.sha256 + ".zip"), path);
        Assert.Equal(content, File.ReadAllBytes(path));
    }

    [Fact]
    public void DownloadResumesPartialFileKeepingItsGoodBlock()
    {
        var content = Bytes(5 * 512 * 1024, 1);
        var artifact = Describe(content);
        // The server's first block is wrong, so only the block kept from the .part file can pass.
        var remote = (byte[])content.Clone(); Array.Clear(remote, 0, 1024 * 1024);
        var partial = Bytes(content.Length, 2); Array.Copy(content, partial, 1024 * 1024);
        File.WriteAllBytes(Path.Combine(served, artifact.sha256 + ".zip"), remote);
        File.WriteAllBytes(Path.Combine(root, artifact.sha256 + ".zip.part"), partial);
        Serve();
        Assert.Equal(content, File.ReadAllBytes(CyvaLioUpdater.Download(artifact, ".zip", "Downloading")));
    }

    [Fact]
    public void DownloadPausesWhenBlockFailsVerification()
    {
        var artifact = Describe(Bytes(1000, 1));
        File.WriteAllBytes(Path.Combine(served, artifact.sha256 + ".zip"), Bytes(1000, 2));
        Serve();
        var error = Assert.Throws<IOException>(() => CyvaLioUpdater.Download(artifact, ".zip", "Downloading"));
        Assert.Equal("Download paused. Open the launcher again to resume.", error.Message);
    }

    [Fact]
    public void DownloadReusesCachedFileWithoutServer()
    {
        var content = Bytes(1000, 1);
        var artifact = Describe(content);
        var cached = Path.Combine(root, artifact.sha256 + ".jar");
        File.WriteAllBytes(cached, content);
        Assert.Equal(cached, CyvaLioUpdater.Download(artifact, ".jar", "Downloading"));
    }

    [Fact]
    public void SelectRuntimeForVersionPicksPackageForWindows()
    {
        var release = new Release { runtime = Describe(Bytes(1, 1)), runtime_x86 = Describe(Bytes(1, 2)), runtime_xp = Describe(Bytes(1, 3)) };
        Assert.Same(release.runtime_xp, CyvaLioUpdater.SelectRuntimeForVersion(release, true, new Version(5, 1)));
        Assert.Same(release.runtime, CyvaLioUpdater.SelectRuntimeForVersion(release, true, new Version(6, 1)));
        Assert.Same(release.runtime_x86, CyvaLioUpdater.SelectRuntimeForVersion(release, false, new Version(6, 1)));
        release.runtime_x86 = null;
        Assert.Throws<IOException>(() => CyvaLioUpdater.SelectRuntimeForVersion(release, false, new Version(10, 0)));
    }

    [Fact]
    public void RuntimeUnpacksStoredAndDeflatedMembers()
    {
        var target = UnpackRuntime();
        Assert.Equal(Path.Combine(root, "runtime-" + Hash(File.ReadAllBytes(Path.Combine(temp, "runtime.zip")))), target);
        Assert.Equal(File.ReadAllBytes(Javaw), File.ReadAllBytes(Path.Combine(target, "bin", "javaw.exe")));
        Assert.Equal("license", File.ReadAllText(Path.Combine(target, "lib", "license.txt")));
    }

    [Fact]
    public void RuntimeRepairsDamagedUnpackedRuntime()
    {
        var target = UnpackRuntime();
        File.WriteAllText(Path.Combine(target, "lib", "license.txt"), "damaged");
        Assert.Equal(target, CyvaLioUpdater.Runtime(Path.Combine(temp, "runtime.zip"), Describe(File.ReadAllBytes(Path.Combine(temp, "runtime.zip")))));
        Assert.Equal("license", File.ReadAllText(Path.Combine(target, "lib", "license.txt")));
    }

    [Fact]
    public void RuntimeRefusesMemberOutsideItsFolder()
    {
        var zip = Path.Combine(temp, "runtime.zip");
        WriteZip(zip, ("runtime.inventory", new byte[0], false), ("../x", Bytes(10, 1), false));
        var error = Assert.Throws<IOException>(() => CyvaLioUpdater.Runtime(zip, Describe(File.ReadAllBytes(zip))));
        Assert.Equal("Invalid runtime path.", error.Message);
    }

    [Fact]
    public void GameStartsClientWithUnpackedRuntime()
    {
        CyvaLioUpdater.runtime = UnpackRuntime();
        CyvaLioUpdater.client = Path.Combine(root, "client.jar");
        using (var game = CyvaLioUpdater.Game(true))
        {
            game.WaitForExit();
            Assert.Equal(0, game.ExitCode);
        }
        using (var log = new StreamReader(new FileStream(Directory.GetFiles(root, "client-*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            Assert.Equal(new[] { "-Xmx768m", "-jar", CyvaLioUpdater.client, "--repair" }, log.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void VerifySignatureFailsOnceDataChanges()
    {
        var data = Bytes(100, 1);
        var signature = Sign(data, out var key);
        Assert.True(LegacyCrypto.VerifySignature(key, data, signature));
        data[0] ^= 1;
        Assert.False(LegacyCrypto.VerifySignature(key, data, signature));
    }

    static string Javaw { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe"); } }

    void Serve()
    {
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Stubs + "update-server.py\" \"" + served + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        server.StandardOutput.ReadLine();
    }

    string UnpackRuntime()
    {
        var javaw = File.ReadAllBytes(Javaw);
        var license = Encoding.UTF8.GetBytes("license");
        var inventory = Encoding.UTF8.GetBytes(Hash(javaw) + "\tbin/javaw.exe\n" + Hash(license) + "\tlib/license.txt\n");
        var zip = Path.Combine(temp, "runtime.zip");
        WriteZip(zip, ("runtime.inventory", inventory, true), ("bin/javaw.exe", javaw, false), ("lib/license.txt", license, true));
        return CyvaLioUpdater.Runtime(zip, Describe(File.ReadAllBytes(zip)));
    }

    static byte[] Bytes(int length, int seed) { var data = new byte[length]; new Random(seed).NextBytes(data); return data; }
    static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    static Artifact Describe(byte[] content)
    {
        var chunks = new string[(content.Length + 1024 * 1024 - 1) / (1024 * 1024)];
        for (int i = 0; i < chunks.Length; i++) chunks[i] = Hash(content.Skip(i * 1024 * 1024).Take(1024 * 1024).ToArray());
        return new Artifact { sha256 = Hash(content), size = content.Length, chunks = chunks };
    }

    static byte[] Sign(byte[] data, out string publicKey)
    {
        using (var rsa = new RSACryptoServiceProvider(1024)) { publicKey = rsa.ToXmlString(false); return rsa.SignData(data, "SHA256"); }
    }

    /// <summary>Writes a ZIP of stored or deflated members; the launcher's reader does not check CRCs, so they are zero.</summary>
    static void WriteZip(string path, params (string name, byte[] data, bool deflate)[] members)
    {
        using (var file = new BinaryWriter(File.Create(path)))
        using (var directory = new BinaryWriter(new MemoryStream()))
        {
            foreach (var member in members)
            {
                var packed = member.data;
                if (member.deflate) { var memory = new MemoryStream(); using (var deflate = new DeflateStream(memory, CompressionMode.Compress)) deflate.Write(member.data, 0, member.data.Length); packed = memory.ToArray(); }
                var name = Encoding.UTF8.GetBytes(member.name);
                var method = (short)(member.deflate ? 8 : 0);
                directory.Write(0x02014B50); directory.Write((short)20);
                directory.Write((short)20); directory.Write((short)0); directory.Write(method); directory.Write(0L);
                directory.Write(packed.Length); directory.Write(member.data.Length); directory.Write((short)name.Length);
                directory.Write(new byte[12]); directory.Write((int)file.BaseStream.Position); directory.Write(name);
                file.Write(0x04034B50); file.Write((short)20); file.Write((short)0); file.Write(method); file.Write(0L);
                file.Write(packed.Length); file.Write(member.data.Length); file.Write((short)name.Length); file.Write((short)0);
                file.Write(name); file.Write(packed);
            }
            var start = file.BaseStream.Position;
            ((MemoryStream)directory.BaseStream).WriteTo(file.BaseStream);
            file.Write(0x06054B50); file.Write(0); file.Write((short)members.Length); file.Write((short)members.Length);
            file.Write((int)directory.BaseStream.Length); file.Write((int)start); file.Write((short)0);
        }
    }
}
