/*
 * Verifies a signed patch catalog and an unmodified base disc image, then applies the selected
 * patch modules in turn through an external decoder, producing a new folder with a BIN, CUE and
 * JSON record. Catalog checks the envelope's RSA signature over the raw manifest bytes before
 * parsing it, and rejects duplicate module ids. Apply picks, for each module, the variant whose
 * input hash equals the current image hash, so each stage's verified output hash becomes the next
 * lookup key. All writes go to a hidden temporary sibling folder that is renamed to the output
 * only on success. CoreProgram exposes these steps as command-line modes that print JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class PatchEngine {
    /// <summary>
    /// TrimEnd removes the trailing separator so GetParent climbs one level above the executable's
    /// folder instead of returning that folder itself.
    /// </summary>
    public static string Root = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
    /// <summary>
    /// The 2 MiB limit also caps the catalog file's byte length in Catalog.
    /// </summary>
    private static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
    /// <summary>
    /// Holds only a public modulus and exponent, so it can verify signatures but not create them.
    /// </summary>
    public const string TrustXml = "<RSAKeyValue><Modulus>uz4/Gz8Jeq3UC0jV6ZflilyI3ZWwGxNRN44Pfe5HVzcI71dBm1ZQCEi2g7VyxHEtqBr8LP5NfbZKoVLw+WRNBzKj0CGtGIh5VDUYW9ExYfuni+sJeUWBAyO+TmddRGzoYNrlO9LKU2DxU+YPVz9FfKpyvY5mrAel3+EDCHv3fu5iy57nQTAFrnkmfviPR6WoSSrCGd2oRnVbYHtj32Xptew8Umt3Lj2U046dXax5CXpvAWIhzYxLwUoS4a+1Wwcs8JPfRLh6d+YyQ0oc5+J38NnADCc302UyfAFFbk9YTuWYE0osrjr5JyufsTvEp0G6xlWqhyS//n5ahEBhwvrqOjuYGekd6d8ELDdvz26qb2O/h8gV6uLUvQEfxYgoH9zMtH/sSpJFGT5djOhEEm2oirffu3yjJW2hPZXLlzb9GeCik+Wya1kFak/jPqtvVdz1eB6qQdfnXo2DuvknEST0KoklkT+KaCT8u1vC+HHLQ/Gbe5rM1qmn3vc9Q7jV6oIf</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Streams the file and returns lowercase hex without dashes, the form compared against catalog
    /// sha256 strings.
    /// </summary>
    public static string Hash(string p) { using (FileStream s = File.OpenRead(p)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    public static Dictionary<string, object> Obj(object v) { Dictionary<string, object> d = v as Dictionary<string, object>; if (d == null) throw new Exception("Format katalog tidak valid."); return d; }
    public static string Text(Dictionary<string, object> d, string k) { if (!d.ContainsKey(k) || !(d[k] is string)) throw new Exception("Katalog tidak lengkap: " + k); return (string)d[k]; }
    /// <summary>
    /// JavaScriptSerializer yields JSON arrays as object[], so any other value type fails the cast
    /// and throws.
    /// </summary>
    public static object[] Rows(Dictionary<string, object> d, string k) { object[] a = d[k] as object[]; if (a == null) throw new Exception("Daftar katalog tidak valid."); return a; }
    public static string Local(string relative) {
        // Rejects empty or rooted paths and any colon, which covers drive letters.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new Exception("Lokasi patch tidak valid.");
        string p = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // GetFullPath has already resolved ".." segments, so "patches/../../x" lands outside Root
        // and fails; the appended separator also rejects a sibling folder whose name merely starts
        // with Root's name.
        if (!p.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Lokasi patch di luar paket.");
        return p;
    }
    public static Dictionary<string, object> Catalog() {
        // Size is checked before reading so an oversized file is never loaded.
        string p = Local("catalog.signed.json"); if (!File.Exists(p) || new FileInfo(p).Length > json.MaxJsonLength) throw new Exception("Katalog mod tidak ditemukan atau terlalu besar.");
        Dictionary<string, object> env = Obj(json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8)));
        if (Text(env, "format") != "hm-btn-signed-catalog/1") throw new Exception("Format paket tidak didukung.");
        byte[] manifest = Convert.FromBase64String(Text(env, "manifest_b64")), sig = Convert.FromBase64String(Text(env, "signature_b64"));
        // PersistKeyInCsp false keeps the imported key out of a persistent key container.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(TrustXml); if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new Exception("Tanda tangan katalog tidak sah. Gunakan paket asli."); }
        // The manifest is parsed only after its bytes pass verification.
        Dictionary<string, object> c = Obj(json.DeserializeObject(Encoding.UTF8.GetString(manifest)));
        if (Text(c, "schema") != "hm-btn-ps1-patches/1") throw new Exception("Versi katalog tidak didukung.");
        // Unique ids let Apply match modules and variants by id without ambiguity.
        HashSet<string> ids = new HashSet<string>(); foreach (object item in Rows(c, "modules")) if (!ids.Add(Text(Obj(item), "id"))) throw new Exception("ID mod ganda pada katalog.");
        return c;
    }
    /// <summary>
    /// Wraps a path in double quotes for the decoder command line; an embedded quote or NUL could
    /// split or cut the argument, so both throw.
    /// </summary>
    public static string Quote(string s) { if (s.IndexOf('"') >= 0 || s.IndexOf('\0') >= 0) throw new Exception("Nama file tidak valid."); return "\"" + s + "\""; }

    public static string Apply(string source, string output, IEnumerable<string> selected, Action<int,string> progress) {
        Dictionary<string, object> c = Catalog();
        HashSet<string> want = new HashSet<string>(selected);
        // Modules run in catalog "order", not in the order ids were selected.
        List<Dictionary<string, object>> modules = Rows(c, "modules").Select(Obj).OrderBy(m => Convert.ToInt32(m["order"])).ToList();
        // Throws on an empty selection or on any id not in the catalog.
        if (want.Count == 0 || want.Any(id => !modules.Any(m => Text(m, "id") == id))) throw new Exception("Pilih minimal satu mod dari katalog.");
        source = Path.GetFullPath(source); output = Path.GetFullPath(output);
        if (!File.Exists(source)) throw new Exception("File game dasar tidak ditemukan.");
        // An existing output path is refused so nothing is overwritten.
        if (Directory.Exists(output) || File.Exists(output)) throw new Exception("Folder hasil sudah ada. Pilih folder hasil baru agar tidak ada file tertimpa.");
        progress(5, "Memeriksa game dasar...");
        Dictionary<string, object> bi = Obj(c["base"]); string baseHash = Hash(source);
        if (new FileInfo(source).Length != Convert.ToInt64(bi["bytes"]) || baseHash != Text(bi, "sha256")) throw new Exception("Game dasar tidak cocok. Paket ini memerlukan Beruanglaut Bahasa Indonesia v1.01 yang belum dipasangi mod. Palapa atau BIN hasil mod tidak dapat dipakai sebagai dasar.");
        Dictionary<string, object> dec = Obj(c["decoder"]); string decoder = Local(Text(dec, "path"));
        if (!File.Exists(decoder) || Hash(decoder) != Text(dec, "sha256")) throw new Exception("Decoder patch hilang atau berubah.");
        DirectoryInfo parent = Directory.GetParent(output); if (parent == null || !parent.Exists) throw new Exception("Folder induk hasil belum tersedia.");
        // The work folder shares the output's parent so the final Directory.Move stays on one
        // volume.
        string work = Path.Combine(parent.FullName, ".hm-btn-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The finally clause deletes the work folder on any failure, but only after checking its
        // name prefix and parent, before a recursive delete.
        try {
            string input = source, currentHash = baseHash; List<object> applied = new List<object>(); int index = 0;
            foreach (Dictionary<string, object> m in modules.Where(m => want.Contains(Text(m, "id")))) {
                string id = Text(m, "id");
                // With both modules selected, the second module's variant must list the first
                // stage's output hash as its input; SingleOrDefault throws if two variants match.
                Dictionary<string, object> v = Rows(c, "variants").Select(Obj).SingleOrDefault(x => Text(x, "module_id") == id && Text(x, "input_sha256") == currentHash);
                if (v == null) throw new Exception("Kombinasi mod ini belum didukung. Tidak ada game yang diubah.");
                string patch = Local(Text(v, "patch")); if (!File.Exists(patch)) throw new Exception("Patch " + Text(m, "title") + " belum tersedia. Salin paket mod ke folder patcher dahulu.");
                if (new FileInfo(patch).Length != Convert.ToInt64(v["patch_bytes"]) || Hash(patch) != Text(v, "patch_sha256")) throw new Exception("Patch " + Text(m, "title") + " rusak atau sudah diubah.");
                // Progress is 20 for the first module and 45 for the second.
                progress(20 + index * 25, "Memasang " + Text(m, "title") + "...");
                // Stages are named stage-0.bin, stage-1.bin and so on, and each becomes the next
                // stage's input.
                string stage = Path.Combine(work, "stage-" + (index++) + ".bin");
                ProcessStartInfo pi = new ProcessStartInfo(decoder, "-d -s " + Quote(input) + " " + Quote(patch) + " " + Quote(stage));
                pi.UseShellExecute = false; pi.CreateNoWindow = true; pi.RedirectStandardError = true; pi.RedirectStandardOutput = true; pi.WorkingDirectory = Root;
                using (Process process = Process.Start(pi)) {
                    // Both pipes are drained asynchronously before waiting, so the decoder cannot
                    // block on a full output buffer.
                    Task<string> so = process.StandardOutput.ReadToEndAsync(), se = process.StandardError.ReadToEndAsync();
                    // After 120000 ms (two minutes) the process is killed and awaited before
                    // throwing.
                    if (!process.WaitForExit(120000)) { process.Kill(); process.WaitForExit(); throw new Exception("Pemasangan melewati batas waktu. Coba ulang."); }
                    Task.WaitAll(so, se);
                    if (process.ExitCode != 0) throw new Exception("Decoder gagal memasang patch. File dasar tetap aman. " + se.Result);
                }
                // The stage must match the variant's expected hash and size.
                currentHash = Hash(stage); if (currentHash != Text(v, "output_sha256") || new FileInfo(stage).Length != Convert.ToInt64(v["output_bytes"])) throw new Exception("Hasil patch tidak lolos verifikasi. Hasil sementara dibatalkan.");
                applied.Add(new { module = id, version = Text(m, "version"), output_sha256 = currentHash });
                input = stage;
            }
            // Only the last stage is kept as the final image; the loop always ran at least once,
            // so input is a stage file, not the source.
            File.Move(input, Path.Combine(work, "HM_BTN_Mod_Game.bin"));
            foreach (string f in Directory.GetFiles(work, "stage-*.bin")) File.Delete(f);
            // A single-track CUE pointing at the BIN in MODE2/2352.
            File.WriteAllText(Path.Combine(work, "HM_BTN_Mod_Game.cue"), "FILE \"HM_BTN_Mod_Game.bin\" BINARY\r\n  TRACK 01 MODE2/2352\r\n    INDEX 01 00:00:00\r\n", new UTF8Encoding(false));
            // Records base and final hashes plus each applied module; the two flags are always
            // written false.
            File.WriteAllText(Path.Combine(work, "PILIHAN_MOD.json"), json.Serialize(new { schema="hm-btn-patch-result/1", base_sha256=baseHash, output_sha256=currentHash, modules=applied, bonus_unlocked=false, title_changed=false }), new UTF8Encoding(false));
            // Once moved, the work path no longer exists, so the finally clause deletes nothing.
            Directory.Move(work, output); progress(100, "Selesai. Buka HM_BTN_Mod_Game.cue di DuckStation."); return output;
        } finally { if (Directory.Exists(work) && Path.GetFileName(work).StartsWith(".hm-btn-", StringComparison.Ordinal) && Directory.GetParent(work).FullName == parent.FullName) Directory.Delete(work, true); }
    }
}

public static class CoreProgram {
    /// <summary>
    /// Exit codes are 0 for success, 3 for an inspected file that does not match, and 2 for any
    /// exception, whose message goes to standard error.
    /// </summary>
    public static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            JavaScriptSerializer json = new JavaScriptSerializer();
            if (args.Length == 1 && args[0] == "--catalog-json") { Console.WriteLine(json.Serialize(PatchEngine.Catalog())); return 0; }
            if (args.Length == 2 && args[0] == "--inspect-json") {
                Dictionary<string, object> c = PatchEngine.Catalog(), bi = PatchEngine.Obj(c["base"]); string p = Path.GetFullPath(args[1]);
                // Size is compared first, so a wrongly sized file is not hashed.
                bool ok = File.Exists(p) && new FileInfo(p).Length == Convert.ToInt64(bi["bytes"]) && PatchEngine.Hash(p) == PatchEngine.Text(bi, "sha256");
                Console.WriteLine(json.Serialize(new { ok, game=PatchEngine.Text(bi, "name"), source=p, reason=(ok ? "Game dasar cocok." : "File ini bukan game dasar yang didukung. Pilih Beruanglaut Indonesia v1.01 yang belum dimod.") }));
                return ok ? 0 : 3;
            }
            if (args.Length == 4 && args[0] == "--apply-json") {
                // An unrecognised choice gives an empty array, which Apply rejects.
                string[] ids = args[3] == "both" ? new[]{"prinotor.goddess_story","prinotor.farm_completion"} : args[3] == "goddess" ? new[]{"prinotor.goddess_story"} : args[3] == "score" ? new[]{"prinotor.farm_completion"} : new string[0];
                // Each progress report is one flushed JSON line, so a reading process sees it
                // immediately.
                string result = PatchEngine.Apply(args[1], args[2], ids, (n,t) => { Console.WriteLine(json.Serialize(new { progress=n, message=t })); Console.Out.Flush(); });
                Console.WriteLine(json.Serialize(new { ok=true, output_dir=result, cue=Path.Combine(result, "HM_BTN_Mod_Game.cue") }));
                return 0;
            }
            throw new Exception("Perintah patcher tidak didukung.");
        } catch (Exception e) { Console.Error.WriteLine(e.Message); return 2; }
    }
}
