/*
 * Checks a user's disc image of one game, builds a translated copy beside it from a patch embedded
 * in the executable, and writes per-game emulator settings and a cheat file, or undoes all of
 * that. Ps2Cfg.Load reads the embedded manifest that fixes the expected size, serial, CRC and
 * output name, and Ps2Engine uses those values throughout. The engine finds a matching image,
 * checks it by MD5, writes the patch records into a temporary copy and checks that copy before
 * renaming it. FindIso also records folders that hold the emulator executable, and DataDirs reads
 * that list, so running a search first widens where settings are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static int Main(string[] a) {
        // Search mode writes the found image path, or "(none)", then one data folder per line.
        // FindIso runs before DataDirs because argument evaluation is left to right, so the
        // emulator folders it collects are already in exeDirs.
        if (a.Length >= 2 && a[0] == "--find") {
            var eng = new Ps2Engine(Ps2Cfg.Load(), (m, er) => { });
            File.WriteAllText(a[1], (eng.FindIso() ?? "(none)") + "\n" + string.Join("\n", eng.DataDirs()),
                new UTF8Encoding(false));
            return 0;
        }
        // Any verb other than "install" removes. FindIso never runs in this mode, so exeDirs stays
        // empty and DataDirs only uses the Documents folder. The exit code is 0 on success and 1
        // otherwise; the log file is only written when a fourth argument is given.
        if (a.Length >= 3 && a[0] == "--cli") {
            var log = new StringBuilder();
            var eng = new Ps2Engine(Ps2Cfg.Load(),
                (m, er) => log.AppendLine((er ? "ERR " : "") + m));
            bool ok = false;
            // Exceptions from the engine are caught and logged, so ok stays false and the process
            // still reaches the log write and returns 1.
            try { ok = a[1] == "install" ? eng.Install(a[2], true, true) : eng.Remove(a[2]); }
            catch (Exception e) { log.AppendLine("ERR " + e); }
            log.AppendLine(ok ? "OK" : "FAILED");
            if (a.Length > 3) File.WriteAllText(a[3], log.ToString(), new UTF8Encoding(false));
            return ok ? 0 : 1;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Ps2Form());
        return 0;
    }
}

/// <summary>
/// Per-game settings, with defaults that Load overwrites from the embedded manifest.
/// </summary>
class Ps2Cfg {
    public string Title = "", Subtitle = "", Credit = "", Serial = "", Crc = "", Out = "";
    public string Brand = "سليم الراوي";
    public long Size = 0;
    public int Upscale = 4;
    public List<string> Notes = new List<string>();

    /// <summary>
    /// Matches by suffix, so the resource is found whatever namespace prefix the build gives it.
    /// Returns null when no name ends with n.
    /// </summary>
    public static Stream Res(string n) {
        var asm = Assembly.GetExecutingAssembly();
        string name = asm.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(n));
        return name == null ? null : asm.GetManifestResourceStream(name);
    }
    public static Ps2Cfg Load() {
        var c = new Ps2Cfg();
        string txt;
        using (var s = Res("manifest.txt")) txt = new StreamReader(s, Encoding.UTF8).ReadToEnd();
        // Each line is key=value. Lines without '=' are skipped before line[0] is read, so empty
        // lines never index out of range. Keys are case-sensitive, unknown keys are ignored, later
        // duplicates overwrite earlier ones except "note", which appends. A bad number in "size"
        // or "upscale" throws out of Load.
        foreach (var lraw in txt.Split('\n')) {
            string line = lraw.Trim('\r', ' ', '\uFEFF');
            int eq = line.IndexOf('=');
            if (eq < 0 || line[0] == '#') continue;
            string k = line.Substring(0, eq), v = line.Substring(eq + 1);
            switch (k) {
                case "title": c.Title = v; break;
                case "subtitle": c.Subtitle = v; break;
                case "credit": c.Credit = v; break;
                case "brand": c.Brand = v; break;
                case "serial": c.Serial = v; break;
                case "crc": c.Crc = v; break;
                case "size": c.Size = long.Parse(v); break;
                case "out": c.Out = v; break;
                case "upscale": c.Upscale = int.Parse(v); break;
                case "note": c.Notes.Add(v); break;
            }
        }
        return c;
    }
}

class Ps2Engine {
    /// <summary>
    /// Written as the first line of every settings file this engine creates; Remove deletes only
    /// files that contain it.
    /// </summary>
    const string Mark = "; Salim Rawi Arabic pack";
    public Ps2Cfg C;
    public Action<string, bool> LogFn;
    void Log(string m, bool err = false) { LogFn(m, err); }
    public Action<int> Progress = x => { };
    /// <summary>
    /// Filled by FindIso as a side effect and read by DataDirs and Pcsx2GameDirs; it may hold
    /// duplicates, which DataDirs removes.
    /// </summary>
    List<string> exeDirs = new List<string>();

    public Ps2Engine(Ps2Cfg c, Action<string, bool> log) { C = c; LogFn = log; }

    string Docs { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } }
    /// <summary>
    /// Returns the Documents emulator folder if present, plus any executable folder that carries a
    /// portable marker file. If neither is found, the Documents folder is created so settings
    /// always have a destination; duplicates are removed ignoring case.
    /// </summary>
    public List<string> DataDirs() {
        var d = new List<string>();
        string user = Path.Combine(Docs, "PCSX2");
        if (Directory.Exists(user)) d.Add(user);
        foreach (var e in exeDirs)
            if (File.Exists(Path.Combine(e, "portable.ini")) || File.Exists(Path.Combine(e, "portable.txt")))
                d.Add(e);
        if (d.Count == 0) { Directory.CreateDirectory(user); d.Add(user); }
        return d.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // مجلدات ألعاب المستخدم نفسها من إعدادات PCSX2
    List<string> Pcsx2GameDirs() {
        // Reads each settings file line by line and keeps the value of every Paths or
        // RecursivePaths entry that names an existing folder. A file that cannot be read is
        // skipped silently.
        var r = new List<string>();
        var iniFiles = new List<string>();
        iniFiles.Add(Path.Combine(Docs, "PCSX2\\inis\\PCSX2.ini"));
        foreach (var e in exeDirs) iniFiles.Add(Path.Combine(e, "inis\\PCSX2.ini"));
        foreach (var f in iniFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            try {
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f, Encoding.UTF8)) {
                        Match m = Regex.Match(line, @"^\s*(RecursivePaths|Paths)\s*=\s*(.+?)\s*$");
                        if (m.Success && Directory.Exists(m.Groups[2].Value))
                            r.Add(m.Groups[2].Value);
                    }
            } catch { }
        return r;
    }

    /// <summary>
    /// An image qualifies only if its byte length equals the manifest size, its name is not the
    /// output name, and its serial matches. Any I/O error counts as not qualifying.
    /// </summary>
    public bool IsCandidate(string f) {
        try {
            var fi = new FileInfo(f);
            if (fi.Length != C.Size) return false;
            if (fi.Name.Equals(C.Out, StringComparison.OrdinalIgnoreCase)) return false;
            return SerialOf(f) == C.Serial;
        } catch { return false; }
    }

    /// <summary>
    /// Searches in three stages and stops at the first stage that finds a match: the emulator's
    /// game folders, then Downloads, Desktop and Documents, then every ready fixed drive. Each scan
    /// starts at depth 4, so it looks up to four folder levels below its start. Unreadable folders
    /// and names in Skip are passed over.
    /// </summary>
    public string FindIso() {
        var found = new List<string>();
        Action<string, int> scan = null;
        scan = (dir, depth) => {
            string[] files;
            try { files = Directory.GetFiles(dir); } catch { return; }
            foreach (var f in files) {
                string nm = Path.GetFileName(f);
                // Recording executable folders here lets a later DataDirs call include portable
                // emulator installs.
                if (nm.Equals("pcsx2-qt.exe", StringComparison.OrdinalIgnoreCase) ||
                    nm.Equals("pcsx2.exe", StringComparison.OrdinalIgnoreCase))
                    exeDirs.Add(dir);
                if (f.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) && IsCandidate(f))
                    found.Add(f);
            }
            if (depth <= 0) return;
            string[] dirs;
            try { dirs = Directory.GetDirectories(dir); } catch { return; }
            foreach (var d in dirs) {
                if (Skip.Contains(Path.GetFileName(d))) continue;
                scan(d, depth - 1);
            }
        };
        foreach (var d in Pcsx2GameDirs()) scan(d, 4);
        if (found.Count > 0) return found[0];
        string user = Environment.GetEnvironmentVariable("USERPROFILE");
        if (user != null)
            foreach (var d in new[] { "Downloads", "Desktop", "Documents" })
                scan(Path.Combine(user, d), 4);
        if (found.Count > 0) return found[0];
        foreach (var dr in DriveInfo.GetDrives()) {
            try { if (dr.DriveType == DriveType.Fixed && dr.IsReady) scan(dr.RootDirectory.FullName, 4); }
            catch { }
        }
        return found.FirstOrDefault();
    }

    /// <summary>
    /// The translated copy always sits in the same folder as the source image.
    /// </summary>
    public string OutPath(string iso) { return Path.Combine(Path.GetDirectoryName(iso), C.Out); }
    public bool IsInstalled(string iso) { return File.Exists(OutPath(iso)); }

    // استخراج رقم اللعبة (SLUS_208.13) من الملف
    public static string SerialOf(string iso) {
        // Reads ISO 9660 structures with 2048-byte sectors: the root directory's sector and length
        // come from fixed offsets in the volume descriptor. A root longer than 1 MiB or a
        // SYSTEM.CNF over 4096 bytes is rejected. The boot line is rewritten, e.g.
        // cdrom0:\SLUS_208.13 gives SLUS-20813. Any failure returns null, which never equals a
        // configured serial.
        try {
            using (var fs = File.OpenRead(iso)) {
                var br = new BinaryReader(fs);
                fs.Position = 32926; uint rootLba = br.ReadUInt32();
                fs.Position = 32934; uint rootLen = br.ReadUInt32();
                if (rootLen == 0 || rootLen > 1u << 20) return null;
                fs.Position = (long)rootLba * 2048;
                byte[] root = br.ReadBytes((int)rootLen);
                var sysCnf = Find(root, "SYSTEM.CNF");
                if (sysCnf == null || sysCnf[1] > 4096) return null;
                fs.Position = (long)sysCnf[0] * 2048;
                string txt = Encoding.ASCII.GetString(br.ReadBytes((int)sysCnf[1]));
                var mt = Regex.Match(txt, @"cdrom0:\\([A-Z]{4})_(\d{3})\.(\d{2})");
                return mt.Success ? mt.Groups[1].Value + "-" + mt.Groups[2].Value + mt.Groups[3].Value : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Walks ISO 9660 directory records: byte 0 is the record length, byte 32 the name length, and
    /// the name starts at byte 33. Returns the sector (offset 2) and size (offset 10). A zero
    /// length means padding to the next 2048-byte boundary. The match is a prefix match, so a
    /// version suffix such as ";1" still matches.
    /// </summary>
    static uint[] Find(byte[] dir, string name) {
        int p = 0;
        while (p < dir.Length) {
            int recLen = dir[p];
            if (recLen == 0) { p = (p / 2048 + 1) * 2048; continue; }
            string fn = Encoding.ASCII.GetString(dir, p + 33, dir[p + 32]);
            if (fn.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                return new uint[] { BitConverter.ToUInt32(dir, p + 2), BitConverter.ToUInt32(dir, p + 10) };
            p += recLen;
        }
        return null;
    }

    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Maps read progress into the range p0..p1, e.g. with p0=80 and p1=100, halfway through the
    /// file reports 90.
    /// </summary>
    string Md5(string path, int p0, int p1) {
        using (var md5 = MD5.Create())
        using (var fs = File.OpenRead(path)) {
            var buf = new byte[8 * 1024 * 1024];
            long done = 0, total = fs.Length;
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                md5.TransformBlock(buf, 0, n, null, 0);
                done += n;
                Progress(p0 + (int)((p1 - p0) * done / total));
            }
            md5.TransformFinalBlock(buf, 0, 0);
            return Hex(md5.Hash);
        }
    }

    public bool Install(string iso, bool quality, bool unlock) {
        if (!File.Exists(iso)) { Log("ملف اللعبة غير موجود.", true); return false; }
        // The size and serial check comes first because it is cheap; the full MD5 of the source
        // runs later and only when a new copy has to be built.
        if (new FileInfo(iso).Length != C.Size || SerialOf(iso) != C.Serial) {
            Log("هذا الملف ليس النسخة المطلوبة (" + C.Serial + ").", true); return false;
        }
        string outPath = OutPath(iso);
        byte[] d;
        using (var s = Ps2Cfg.Res("game.patch")) { var ms = new MemoryStream(); s.CopyTo(ms); d = ms.ToArray(); }
        // Patch layout: six magic bytes, source MD5 at 8, result MD5 at 24, record count at 48,
        // records from 52.
        if (Encoding.ASCII.GetString(d, 0, 6) != "TCHAR1") { Log("ملف التعريب داخل المثبّت تالف.", true); return false; }
        string origMd5 = Hex(d.Skip(8).Take(16).ToArray());
        string outMd5 = Hex(d.Skip(24).Take(16).ToArray());
        int count = BitConverter.ToInt32(d, 48);

        // An existing output of the right size is reused when its hash matches, skipping both the
        // space check and the rebuild.
        bool ready = File.Exists(outPath) && new FileInfo(outPath).Length == C.Size;
        if (ready) {
            Log("جارٍ فحص النسخة المعرّبة الموجودة...");
            if (Md5(outPath, 0, 100) == outMd5) Log("• النسخة المعرّبة موجودة وسليمة.");
            else ready = false;
        }
        if (!ready) {
            var free = new DriveInfo(Path.GetPathRoot(outPath)).AvailableFreeSpace;
            // Needs the image size plus 64 MiB free. The message rounds down to whole GiB, so a
            // 4.5 GiB image shows 4.
            if (free < C.Size + 64L * 1024 * 1024) {
                Log("المساحة الفارغة في القرص لا تكفي (تحتاج تقريباً " + (C.Size >> 30) + " جيجابايت).", true);
                return false;
            }
            Log("جارٍ التحقق من ملف اللعبة الأصلي...");
            if (Md5(iso, 0, 30) != origMd5) {
                Log("الملف ليس النسخة الأصلية غير المعدّلة من " + C.Serial + ". التعريب يُطبَّق عليها فقط.", true);
                return false;
            }
            Log("جارٍ إنشاء النسخة المعرّبة...");
            // The build goes to .tmp, and outPath only appears once the whole result hashes to outMd5.
            string tmp = outPath + ".tmp";
            using (var src = File.OpenRead(iso))
            using (var o = File.Create(tmp)) {
                var buf = new byte[8 * 1024 * 1024];
                long done = 0; int n;
                // Copies the untouched source first and reports 30 to 60 percent; the patch
                // records then overwrite regions in place.
                while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                    o.Write(buf, 0, n); done += n;
                    Progress(30 + (int)(30L * done / C.Size));
                }
                int p = 52;
                var tmpb = new byte[4 * 1024 * 1024];
                // Each record is an 8-byte output offset, a 4-byte output length and a 4-byte
                // stored length, followed by the stored bytes. The first two stored bytes are
                // skipped so DeflateStream receives raw deflate data. A stream that ends before
                // olen bytes throws, which leaves the .tmp behind.
                for (int i = 0; i < count; i++) {
                    long off = BitConverter.ToInt64(d, p);
                    int olen = BitConverter.ToInt32(d, p + 8);
                    int clen = BitConverter.ToInt32(d, p + 12);
                    p += 16;
                    using (var z = new DeflateStream(new MemoryStream(d, p + 2, clen - 2), CompressionMode.Decompress)) {
                        o.Position = off;
                        int left = olen;
                        while (left > 0) {
                            int r = z.Read(tmpb, 0, Math.Min(tmpb.Length, left));
                            if (r <= 0) throw new Exception("ملف التعريب تالف.");
                            o.Write(tmpb, 0, r);
                            left -= r;
                        }
                    }
                    p += clen;
                    // Reports 60 to 80 percent every 20 records, e.g. count=100 at i=40 gives 68.
                    if (i % 20 == 0) Progress(60 + 20 * i / Math.Max(1, count));
                }
            }
            Log("جارٍ التحقق من النسخة المعرّبة...");
            if (Md5(tmp, 80, 100) != outMd5) {
                File.Delete(tmp);
                Log("فشل التحقق من النسخة المعرّبة؛ لم يُكتب شيء. أعد المحاولة.", true);
                return false;
            }
            if (File.Exists(outPath)) File.Delete(outPath);
            File.Move(tmp, outPath);
            Log("أُنشئت النسخة المعرّبة: " + outPath);
        }

        // Settings and cheats go to every data folder so whichever one the emulator uses sees
        // them. With unlock set, the embedded cheat file replaces the current one after a one-time
        // backup. Otherwise an earlier backup is restored.
        foreach (var dd in DataDirs()) {
            WriteGameIni(dd, quality, unlock);
            string pn = Path.Combine(dd, "cheats", C.Serial + "_" + C.Crc + ".pnach");
            using (var s = Ps2Cfg.Res("unlock.pnach")) {
                if (s != null && unlock) {
                    Directory.CreateDirectory(Path.GetDirectoryName(pn));
                    Backup(pn);
                    using (var o = File.Create(pn)) s.CopyTo(o);
                } else if (File.Exists(pn + ".arabic_orig")) {
                    File.Copy(pn + ".arabic_orig", pn, true);
                    File.Delete(pn + ".arabic_orig");
                }
            }
        }
        if (quality)
            Log("• ضُبطت الجودة العالية في المحاكي تلقائياً (دقة ×" + C.Upscale + "، تنعيم وتوضيح، بدون اهتزاز الصورة).");
        if (unlock)
            Log("• كل شيء متاح في اللعبة: الشخصيات والمراحل والقدرات والأدوات.");
        Progress(100);
        return true;
    }

    // نسخة احتياطية مرة واحدة فقط: لا تُستبدل نسخة مالك الملف الأصلية مطلقاً
    void Backup(string f) {
        if (File.Exists(f) && !File.ReadAllText(f, Encoding.UTF8).Contains("سليم الراوي")
            && !File.Exists(f + ".arabic_orig")) File.Copy(f, f + ".arabic_orig");
    }
    /// <summary>
    /// Returns the first [section] name in the embedded cheat file, or an empty string when the
    /// resource or a header is missing.
    /// </summary>
    string UnlockName() {
        using (var s = Ps2Cfg.Res("unlock.pnach")) {
            if (s == null) return "";
            Match m = Regex.Match(new StreamReader(s, Encoding.UTF8).ReadToEnd(), @"^\[(.+?)\]\s*$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }
    }
    /// <summary>
    /// Builds the per-game settings file keyed by serial and CRC. With both flags off it writes
    /// nothing and leaves any existing file untouched. A user file without the marker is copied to
    /// .arabic_orig once before being replaced.
    /// </summary>
    void WriteGameIni(string dd, bool quality, bool unlock) {
        string f = Path.Combine(dd, "gamesettings", C.Serial + "_" + C.Crc + ".ini");
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        if (!quality && !unlock) return;
        if (File.Exists(f) && !File.ReadAllText(f, Encoding.UTF8).Contains(Mark)
            && !File.Exists(f + ".arabic_orig")) File.Copy(f, f + ".arabic_orig");
        var sb = new StringBuilder();
        sb.AppendLine(Mark);
        sb.AppendLine("[EmuCore]");
        sb.AppendLine("EnableCheats = " + (unlock ? "true" : "false"));
        sb.AppendLine();
        if (unlock) {
            sb.AppendLine("[Cheats]");
            sb.AppendLine("Enable = " + UnlockName());
            sb.AppendLine();
        }
        if (quality) {
            sb.AppendLine("[Patches]");
            sb.AppendLine("Enable = No-Interlacing");
            sb.AppendLine();
            sb.AppendLine("[EmuCore/GS]");
            foreach (var line in new[] {
                "Renderer = -1", "upscale_multiplier = " + C.Upscale, "MaxAnisotropy = 16", "TriFilter = -1",
                "filter = 2", "hw_mipmap = true", "accurate_blending_unit = 2", "texture_preloading = 2",
                "dithering_ps2 = 0", "deinterlace_mode = 0", "CASMode = 2", "CASSharpness = 60",
                "fxaa = true", "pcrtc_antiblur = true", "linear_present_mode = 1" })
                sb.AppendLine(line);
        }
        File.WriteAllText(f, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Reverses Install: deletes the output, deletes settings and cheat files that carry this
    /// tool's marker, and moves any .arabic_orig backups back into place. The source image is never
    /// opened, and the result is always true.
    /// </summary>
    public bool Remove(string iso) {
        string outPath = OutPath(iso);
        if (File.Exists(outPath)) { File.Delete(outPath); Log("حُذفت النسخة المعرّبة."); }
        else Log("• لا توجد نسخة معرّبة بجانب الملف.");
        foreach (var dd in DataDirs()) {
            string f = Path.Combine(dd, "gamesettings", C.Serial + "_" + C.Crc + ".ini");
            if (File.Exists(f) && File.ReadAllText(f, Encoding.UTF8).Contains(Mark)) File.Delete(f);
            if (File.Exists(f + ".arabic_orig")) File.Move(f + ".arabic_orig", f);
            string pn = Path.Combine(dd, "cheats", C.Serial + "_" + C.Crc + ".pnach");
            if (File.Exists(pn) && File.ReadAllText(pn, Encoding.UTF8).Contains("سليم الراوي")) File.Delete(pn);
            if (File.Exists(pn + ".arabic_orig")) File.Move(pn + ".arabic_orig", pn);
        }
        Log("أُعيدت إعدادات المحاكي لهذه اللعبة كما كانت. ملفك الأصلي لم يُمس.");
        Progress(100);
        return true;
    }

    /// <summary>
    /// Folder names matched case-insensitively against the last path part, so a folder with one of
    /// these names is skipped at any depth.
    /// </summary>
    static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "Windows", "$Recycle.Bin", "System Volume Information", "ProgramData", "AppData",
        "Recovery", "$WinREAgent", "node_modules", ".git", "Program Files", "Program Files (x86)"
    };
}
