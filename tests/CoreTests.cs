/*
 * Tests the patch core from two sides: by launching a copy of its executable in a throwaway
 * package folder, and by calling PatchEngine helpers directly. Refused runs one command and checks
 * the expected message, exit code and leftover folders. SelfSigned supplies a catalog signed with
 * a fresh key. The direct tests cover path confinement to Root, argument quoting and file hashing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class CoreTests {
    // A package as a front end finds it: the exe in core/, so Root is the folder above it.
    static string Package(string catalog) {
        // A GUID in "N" form gives each package its own folder, so tests never share files.
        string root = Path.Combine(Path.GetTempPath(), "hm-btn-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "core"));
        // The test assembly is copied as the core executable, with root as the folder above core.
        File.Copy(typeof(CoreProgram).Assembly.Location, Path.Combine(root, "core", "HM_BTN_Patch_Core.exe"));
        // A null catalog leaves the file absent, which is how the missing-catalog case is made.
        if (catalog != null) File.WriteAllText(Path.Combine(root, "catalog.signed.json"), catalog);
        File.WriteAllText(Path.Combine(root, "game.bin"), "base");
        return root;
    }

    /// <summary>
    /// Passes only if the run exits with code 2, writes the message to stderr and nothing to
    /// stdout, and leaves no out folder or .hm-btn-* folder. The package is deleted either way.
    /// </summary>
    static void Refused(string catalog, string[] args, string message) {
        string root = Package(catalog);
        try {
            // Arguments go through PatchEngine.Quote, the same quoting tested in
            // QuoteWrapsOrRefuses.
            ProcessStartInfo pi = new ProcessStartInfo(Path.Combine(root, "core", "HM_BTN_Patch_Core.exe"), string.Join(" ", args.Select(PatchEngine.Quote)));
            pi.UseShellExecute = false; pi.RedirectStandardError = true; pi.RedirectStandardOutput = true; pi.WorkingDirectory = root;
            using (Process process = Process.Start(pi)) {
                string stdout = process.StandardOutput.ReadToEnd(), stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(message, stderr.Trim());
                Assert.Equal("", stdout);
                Assert.Equal(2, process.ExitCode);
            }
            Assert.False(Directory.Exists(Path.Combine(root, "out")));
            Assert.Empty(Directory.GetDirectories(root, ".hm-btn-*"));
        } finally { Directory.Delete(root, true); }
    }

    // Signed with a key of the test's own, which the built-in key must not accept.
    static string SelfSigned() {
        byte[] manifest = Encoding.UTF8.GetBytes("{\"schema\":\"hm-btn-ps1-patches/1\",\"modules\":[]}");
        // A fresh 2048-bit key that is never persisted, so it cannot be the built-in key.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) {
            rsa.PersistKeyInCsp = false;
            byte[] sig = rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256"));
            return "{\"format\":\"hm-btn-signed-catalog/1\",\"manifest_b64\":\"" + Convert.ToBase64String(manifest) + "\",\"signature_b64\":\"" + Convert.ToBase64String(sig) + "\"}";
        }
    }

    [Theory]
    [InlineData("--catalog-json")]
    [InlineData("--inspect-json", "game.bin")]
    [InlineData("--apply-json", "game.bin", "out", "both")]
    public void EveryCommandStopsAtAForeignSignature(params string[] args) {
        // Each command, including plain catalog listing, must check the signature first.
        Refused(SelfSigned(), args, "Tanda tangan katalog tidak sah. Gunakan paket asli.");
    }

    [Theory]
    [InlineData(null, "--catalog-json", "Katalog mod tidak ditemukan atau terlalu besar.")]
    [InlineData("{\"format\":\"other/1\"}", "--catalog-json", "Format paket tidak didukung.")]
    [InlineData("{\"format\":\"hm-btn-signed-catalog/1\",\"signature_b64\":\"\"}", "--catalog-json", "Katalog tidak lengkap: manifest_b64")]
    [InlineData(null, "--help", "Perintah patcher tidak didukung.")]
    public void CatalogAndCommandRefusals(string catalog, string command, string message) {
        Refused(catalog, new[] { command }, message);
    }

    [Fact]
    public void LocalKeepsPathsInsideRoot() {
        string root = Path.Combine(Path.GetTempPath(), "hm-btn-root");
        // Root is a static field, so it stays set after this test.
        PatchEngine.Root = root;
        Assert.Equal(Path.Combine(root, "patches", "a.bin"), PatchEngine.Local("patches/a.bin"));
        // An empty, absolute or colon-containing path is invalid.
        foreach (string bad in new[] { "", Path.Combine(Path.GetTempPath(), "a.bin"), "a:b.bin" })
            Assert.Equal("Lokasi patch tidak valid.", Assert.Throws<Exception>(() => PatchEngine.Local(bad)).Message);
        // "../hm-btn-root-other" shares the root's name as a prefix, so a plain string-prefix
        // check would not reject it.
        foreach (string outside in new[] { "patches/../../a.bin", "../hm-btn-root-other/a.bin" })
            Assert.Equal("Lokasi patch di luar paket.", Assert.Throws<Exception>(() => PatchEngine.Local(outside)).Message);
    }

    [Fact]
    public void QuoteWrapsOrRefuses() {
        Assert.Equal("\"a b.bin\"", PatchEngine.Quote("a b.bin"));
        // Quote and NUL characters are refused instead of escaped.
        foreach (string bad in new[] { "a\"b.bin", "a\0b.bin" })
            Assert.Equal("Nama file tidak valid.", Assert.Throws<Exception>(() => PatchEngine.Quote(bad)).Message);
    }

    [Fact]
    public void HashIsLowercaseHexSha256() {
        string p = Path.GetTempFileName();
        try {
            File.WriteAllText(p, "abc");
            // The SHA-256 of the three bytes "abc", in lowercase hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", PatchEngine.Hash(p));
        } finally { File.Delete(p); }
    }
}
