/*
 * Installs, upgrades and removes a Revit add-in for each of the supported Revit years, using file
 * payloads embedded in the running executable. Main checks the command line and opens the setup
 * window, which calls into Program and InstallEngine. ReadPayload loads and hash-checks each
 * year's files, and Discover finds a Revit folder for each year. InstallEngine.Install first
 * validates every selected year, then snapshots each year's manifest and uninstall registry entry,
 * and only then writes anything, so that a failure can put those snapshots back. In test mode the
 * engine works under a given root folder and keeps registration in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace ElriFen
{
    /// <summary>
    /// One embedded package file: its allowed name, its expected SHA-256 in hex as listed in the
    /// payload index, and its raw contents.
    /// </summary>
    internal sealed class PayloadFile { public string Name; public string Hash; public byte[] Bytes; }
    /// <summary>
    /// A registry value together with its kind, so that it can be written back with the same type
    /// it was read with.
    /// </summary>
    internal sealed class RegistrationValue { public object Value; public RegistryValueKind Kind; }
    /// <summary>
    /// The state of one year saved before any change: the manifest bytes, or null if there was no
    /// manifest, and the uninstall values, or null if the key did not exist.
    /// </summary>
    internal sealed class InstallSnapshot
    {
        public byte[] Manifest;
        public Dictionary<string, RegistrationValue> Registration;
    }
    /// <summary>
    /// Per-year state for one row of the setup window, pairing the chosen Revit folder with the
    /// controls that display it.
    /// </summary>
    internal sealed class RevitRow
    {
        public int Year;
        public string Directory;
        public string DraftPath;
        public bool PathValid;
        public CheckBox Check;
        public Label State;
        public RoundedPanel Frame;
    }

    /// <summary>
    /// Shared constants and checks: the supported years, the allowed payload file names, payload
    /// loading and hashing, and Revit folder discovery.
    /// </summary>
    internal static class Program
    {
        internal const string Version = "17.3.2";
        internal const string AddInId = "B84F7691-37E4-428E-B962-4D3E0213B44B";
        internal const string ClassName = "ArchThermalStudio.App";
        internal const string MainDll = "ArchThermalStudio_v17.dll";
        /// <summary>
        /// Every year check in this file tests membership in this array.
        /// </summary>
        internal static readonly int[] Years = new[] { 2025, 2026, 2027 };
        /// <summary>
        /// A year's payload must contain exactly these four names, each one once.
        /// </summary>
        internal static readonly string[] Allowed = new[]
        {
            MainDll,
            "ArchThermalStudio_v17.deps.json",
            "Clipper2Lib.dll",
            "Clipper2-LICENSE.txt"
        };

        [STAThread]
        private static int Main(string[] args)
        {
            // Self-test mode is handled before the install or uninstall arguments are parsed, and
            // its exit code is returned unchanged.
            if (args.Length == 2 && args[0] == "--self-test")
                return SelfTest.Run(args[1]);

            var uninstall = args.Length > 0 && args[0] == "--uninstall";
            // A bare "--uninstall" defaults to 2027, "--uninstall 2026" is parsed below, and
            // install mode passes year 0.
            int year = uninstall && args.Length == 1 ? 2027 : 0;
            // Any other shape exits with code 2 and no window: more than two arguments, a first
            // argument that is not "--uninstall", or a year that is not numeric or not in Years
            // (for example "--uninstall 2024").
            if (args.Length > 2 ||
                (args.Length > 0 && !uninstall) ||
                (args.Length == 2 && (!Int32.TryParse(args[1], out year) || !Years.Contains(year))))
            {
                return 2;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(uninstall, year));
            return 0;
        }

        /// <summary>
        /// Builds a year's file list from the embedded "payload-index.xml" and the resources named
        /// "payload.&lt;year&gt;.&lt;name&gt;", then fully validates it before returning it.
        /// </summary>
        internal static List<PayloadFile> ReadPayload(int year)
        {
            RequireYear(year);
            var asm = Assembly.GetExecutingAssembly();
            var doc = new XmlDocument { XmlResolver = null };
            // The resolver is null, so the index cannot pull in external entities while it loads.
            using (var stream = asm.GetManifestResourceStream("payload-index.xml")) doc.Load(stream);
            // An index written for another installer version is refused before any file is read.
            if (doc.DocumentElement.GetAttribute("Version") != Version)
                throw new InvalidDataException("Package version does not match this installer.");
            // The year is an int that RequireYear has already checked, so it is safe to place
            // straight into the XPath; exactly one matching Revit element must exist.
            var nodes = doc.SelectNodes("/Payload/Revit[@Year='" + year + "']");
            if (nodes.Count != 1) throw new InvalidDataException("Package is missing for Revit " + year + ".");
            var files = new List<PayloadFile>();
            foreach (XmlElement node in nodes[0].ChildNodes)
            {
                var name = node.GetAttribute("Name");
                // This catches names that are not allowed and duplicates as they are read, while
                // ValidatePayload afterwards checks that no allowed file is missing.
                if (!Allowed.Contains(name) || files.Any(f => f.Name == name)) throw new InvalidDataException("Unexpected package content.");
                using (var stream = asm.GetManifestResourceStream("payload." + year + "." + name))
                using (var ms = new MemoryStream())
                {
                    if (stream == null) throw new InvalidDataException("Package file is missing: " + name);
                    stream.CopyTo(ms);
                    files.Add(new PayloadFile { Name = name, Hash = node.GetAttribute("SHA256"), Bytes = ms.ToArray() });
                }
            }
            // The final count and hash check happen here, so a caller never receives a list with a
            // bad hash.
            ValidatePayload(files);
            return files;
        }

        /// <summary>
        /// Install calls this again on packages it receives, so a list is checked even when it did
        /// not come from ReadPayload.
        /// </summary>
        internal static void ValidatePayload(List<PayloadFile> files)
        {
            // A list passes only if it holds exactly the allowed names, each once. Three files, or
            // four with one name repeated, are both rejected.
            if (files == null || files.Count != Allowed.Length || files.Select(f => f.Name).Distinct().Count() != Allowed.Length ||
                files.Any(f => !Allowed.Contains(f.Name))) throw new InvalidDataException("Package is incomplete or contains unexpected files.");
            foreach (var file in files)
                if (!HashMatches(file.Bytes, file.Hash))
                    throw new InvalidDataException("Package integrity check failed: " + file.Name);
        }

        internal static bool HashMatches(byte[] bytes, string hash)
        {
            return String.Equals(Hash(bytes), hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives 64 uppercase hex characters without the dashes that BitConverter inserts.
        /// HashMatches ignores case, so lowercase hashes in the index also match.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        internal static void RequireYear(int year)
        {
            if (!Years.Contains(year)) throw new InvalidOperationException("Select Revit 2025, 2026 or 2027.");
        }

        /// <summary>
        /// Accepts a folder only if RevitAPI.dll's major assembly version equals the year minus
        /// 2000 (2026 gives 26) and Revit.exe has a 64-bit PE header. Any exception, such as an
        /// unreadable file or a bad offset, gives false.
        /// </summary>
        internal static bool ValidRevit(string directory, int year)
        {
            try
            {
                if (!Years.Contains(year)) return false;
                var api = Path.Combine(directory, "RevitAPI.dll");
                var exe = Path.Combine(directory, "Revit.exe");
                if (!File.Exists(api) || !File.Exists(exe)) return false;
                if (AssemblyName.GetAssemblyName(api).Version.Major != year - 2000) return false;
                using (var reader = new BinaryReader(File.OpenRead(exe)))
                {
                    if (reader.ReadUInt16() != 0x5A4D) return false;
                    // The 32-bit value at offset 0x3C of the DOS header is the file position of
                    // the PE header.
                    reader.BaseStream.Position = 0x3C;
                    int offset = reader.ReadInt32();
                    reader.BaseStream.Position = offset;
                    // Requires the PE signature and then a machine field for x64 directly after
                    // it.
                    return reader.ReadUInt32() == 0x00004550 && reader.ReadUInt16() == 0x8664;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects possible install folders in priority order: vendor keys, then the Windows
        /// uninstall entries, first from LocalMachine and then from CurrentUser, and last the
        /// default Program Files folder. Discover takes the first of these that validates.
        /// </summary>
        internal static IEnumerable<string> CandidatePaths(int year)
        {
            var paths = new List<string>();
            // The 64-bit registry view is always used. A hive that cannot be read because of a
            // security or access error is skipped and the search goes on.
            var hives = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            foreach (var hive in hives)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    {
                        var roots = new[] { @"SOFTWARE\Autodesk\Revit\" + year, @"SOFTWARE\Autodesk\Revit\Autodesk Revit " + year };
                        foreach (var keyPath in roots)
                        using (var key = root.OpenSubKey(keyPath))
                        {
                            if (key == null) continue;
                            foreach (var name in new[] { "InstallationLocation", "InstallLocation", "InstallPath" })
                            {
                                var value = key.GetValue(name) as string;
                                if (!String.IsNullOrWhiteSpace(value)) paths.Add(value);
                            }
                        }
                        using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uninstall != null)
                            foreach (var id in uninstall.GetSubKeyNames())
                            using (var key = uninstall.OpenSubKey(id))
                            {
                                var display = key == null ? null : key.GetValue("DisplayName") as string;
                                // Only entries whose DisplayName starts with the Revit name and
                                // year are used, ignoring case.
                                if (display == null || !display.StartsWith("Autodesk Revit " + year, StringComparison.OrdinalIgnoreCase)) continue;
                                var value = key.GetValue("InstallLocation") as string;
                                if (!String.IsNullOrWhiteSpace(value)) paths.Add(value);
                            }
                        }
                    }
                }
                catch (SecurityException) { } catch (UnauthorizedAccessException) { }
            }
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year));
            // Removes duplicates while ignoring case, so a folder found in several places is
            // validated only once, at its first position.
            return paths.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps each supported year to its first valid candidate folder, or to null if none
        /// validate. The two delegates let tests replace the registry and file-system checks.
        /// </summary>
        internal static Dictionary<int, string> Discover(Func<int, IEnumerable<string>> candidates, Func<string, int, bool> validate)
        {
            var result = new Dictionary<int, string>();
            foreach (var year in Years) result[year] = candidates(year).FirstOrDefault(path => validate(path, year));
            return result;
        }

        /// <summary>
        /// Looks for any running process named "Revit". Only Uninstall calls this, and only outside
        /// test mode.
        /// </summary>
        internal static void RequireRevitClosed()
        {
            if (Process.GetProcessesByName("Revit").Length != 0)
                throw new InvalidOperationException("Save your projects and close all Revit windows, then try again.");
        }
    }

    /// <summary>
    /// Performs install and uninstall changes to the per-user add-in folder and the HKCU uninstall
    /// keys. In test mode the same steps run under a given root, with registration kept in a
    /// dictionary.
    /// </summary>
    internal sealed class InstallEngine
    {
        private readonly string addinRoot;
        private readonly bool test;
        private readonly string boundary;
        /// <summary>
        /// Registration for test mode, keyed by year. ReadRegistration and RestoreRegistration copy
        /// these dictionaries so that snapshots do not share them.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, RegistrationValue>> testRegistration =
            new Dictionary<int, Dictionary<string, RegistrationValue>>();

        /// <summary>
        /// Holds the release folders, the staging folders and the Backups folder.
        /// </summary>
        internal string ApplicationRoot { get { return Path.Combine(addinRoot, "ArchThermalStudio"); } }
        internal string Manifest(int year) { Program.RequireYear(year); return Path.Combine(addinRoot, year.ToString(), "ArchThermalStudio.addin"); }
        /// <summary>
        /// The per-user uninstall key for a year. Register, ReadRegistration and
        /// RestoreRegistration all work on this one path.
        /// </summary>
        private static string UninstallKey(int year) { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VELVITEC-Revit" + year; }

        /// <summary>
        /// A null testRoot selects the real per-user Revit Addins folder under ApplicationData; any
        /// other value selects test mode under that root.
        /// </summary>
        internal InstallEngine(string testRoot)
        {
            test = testRoot != null;
            // The trailing separator means a sibling folder whose name only begins with the root's
            // name does not pass Guard's prefix check.
            boundary = test ? Path.GetFullPath(testRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar : null;
            addinRoot = test ? Path.Combine(testRoot, "Addins") :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");
            Guard(addinRoot);
        }

        /// <summary>
        /// In test mode, rejects any path that resolves outside the test root or that has a link or
        /// junction in any existing folder above it. Outside test mode it does nothing.
        /// </summary>
        private void Guard(string path)
        {
            if (test && !Path.GetFullPath(path).StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Test operation escaped its explicit test directory.");
            if (test)
                for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
                    if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidOperationException("Test paths must not contain links or junctions.");
        }

        /// <summary>
        /// Decides whether a manifest on disk belongs to this add-in, accepting either of two
        /// layouts. Install and Uninstall refuse to touch a manifest that fails this. Any parse
        /// error, or a missing element that causes a null reference, returns false.
        /// </summary>
        internal bool OwnedManifest(string path)
        {
            try
            {
                var xml = new XmlDocument { XmlResolver = null };
                xml.Load(path);
                var nodes = xml.SelectNodes("/RevitAddIns/AddIn");
                if (nodes.Count != 1) return false;
                var root = nodes[0];
                // Exactly one of AddInId or ClientId must be present, and the element found
                // selects which layout is checked below.
                var idNodes = root.SelectNodes("AddInId|ClientId");
                if (idNodes.Count != 1) return false;
                var id = idNodes[0].InnerText;
                var className = root.SelectSingleNode("FullClassName").InnerText;
                var assembly = Path.GetFullPath(root.SelectSingleNode("Assembly").InnerText);
                var applicationRoot = Path.GetFullPath(ApplicationRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!String.Equals(id, Program.AddInId, StringComparison.OrdinalIgnoreCase) ||
                    className != Program.ClassName) return false;
                // For the AddInId layout, the assembly must be the main DLL somewhere under
                // ApplicationRoot, including any release subfolder.
                if (idNodes[0].Name == "AddInId")
                {
                    return assembly.StartsWith(applicationRoot, StringComparison.OrdinalIgnoreCase) &&
                        String.Equals(Path.GetFileName(assembly), Program.MainDll, StringComparison.OrdinalIgnoreCase);
                }
                // For the ClientId layout, the VendorId must match and the assembly path must
                // equal the v12 DLL directly under ApplicationRoot.
                var vendor = root.SelectSingleNode("VendorId");
                return vendor != null && vendor.InnerText == "FWZ" &&
                    String.Equals(assembly, Path.Combine(ApplicationRoot, "ArchThermalStudio_v12.dll"), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Every selected year is checked before anything is written. After that, years are
        /// installed from lowest to highest, and on any failure all touched years are rolled back.
        /// Returns the release folder for each year. failAt names a point at which to throw a test
        /// failure, for example "after-manifest-2026".
        /// </summary>
        internal Dictionary<int, string> Install(Dictionary<int, List<PayloadFile>> packages,
            Dictionary<int, string> selected, string failAt)
        {
            if (selected == null || selected.Count == 0) throw new InvalidOperationException("Select at least one installed Revit version.");
            foreach (var item in selected)
            {
                Program.RequireYear(item.Key);
                // Test mode expects the literal path "TEST-REVIT-<year>" instead of a real Revit
                // folder.
                if (test ? item.Value != "TEST-REVIT-" + item.Key : !Program.ValidRevit(item.Value, item.Key))
                    throw new InvalidOperationException("Choose the installed 64-bit Autodesk Revit " + item.Key + " folder.");
                if (packages == null || !packages.ContainsKey(item.Key)) throw new InvalidDataException("Package is missing for Revit " + item.Key + ".");
                Program.ValidatePayload(packages[item.Key]);
                CheckOwnership(item.Key);
            }
            // The snapshots are taken before any write, so Rollback restores exactly what was
            // there before this run.
            var before = selected.Keys.ToDictionary(y => y, Snapshot);
            var touched = new List<int>();
            var result = new Dictionary<int, string>();
            try
            {
                // A year is added to touched before its install starts, so a year that fails
                // partway is still rolled back.
                foreach (var year in selected.Keys.OrderBy(y => y))
                {
                    touched.Add(year);
                    result[year] = InstallYear(year, packages[year], before[year], failAt);
                    if (failAt == "after-year-" + year) throw new IOException("Injected multi-version failure.");
                }
                return result;
            }
            catch (Exception ex)
            {
                Rollback(before, touched, ex);
                throw;
            }
        }

        /// <summary>
        /// Puts the files into a release folder named from the main DLL's hash, copies this
        /// installer there, writes the manifest and registers the year. The staging folder is
        /// always deleted at the end.
        /// </summary>
        private string InstallYear(int year, List<PayloadFile> files, InstallSnapshot previous, string failAt)
        {
            var expectedReleaseHash = files.Single(f => f.Name == Program.MainDll).Hash;
            // For example, a hash starting "0123456789AB..." gives the folder
            // "Revit2026\v17-0123456789AB". The same payload always resolves to the same folder.
            var release = Path.Combine(ApplicationRoot, "Revit" + year, "v17-" + expectedReleaseHash.Substring(0, 12));
            Guard(release);
            // Creates the year's parent folder so that Directory.Move below has a place to put the
            // release folder.
            Directory.CreateDirectory(Path.GetDirectoryName(release));
            // Files are extracted and checked in a fresh staging folder under ApplicationRoot
            // first, so a bad extraction never changes the release folder.
            var staging = Path.Combine(ApplicationRoot, ".staging-" + Guid.NewGuid().ToString("N"));
            Guard(staging);
            Directory.CreateDirectory(staging);
            try
            {
                foreach (var file in files)
                {
                    var target = Path.Combine(staging, file.Name);
                    File.WriteAllBytes(target, file.Bytes);
                    if (!Program.HashMatches(File.ReadAllBytes(target), file.Hash)) throw new IOException("Extracted file failed integrity verification.");
                }
                if (failAt == "after-extract-" + year) throw new IOException("Injected extraction failure.");
                // If the release folder already exists, it is reused only after every file in it
                // matches its hash. The staging copy is then discarded by the finally block.
                if (Directory.Exists(release))
                {
                    foreach (var file in files)
                    {
                        var target = Path.Combine(release, file.Name);
                        if (!File.Exists(target) || !Program.HashMatches(File.ReadAllBytes(target), file.Hash))
                            throw new IOException("An installed package is damaged. No active installation was changed.");
                    }
                }
                else Directory.Move(staging, release);

                // This installer copies itself into the release folder, because the uninstall
                // entry runs it from there. The copy is skipped when it is already running from
                // that path.
                var setup = Path.Combine(release, "ElriFen.exe");
                var self = Assembly.GetExecutingAssembly().Location;
                if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(setup), StringComparison.OrdinalIgnoreCase))
                    AtomicWrite(setup, File.ReadAllBytes(self));
                Directory.CreateDirectory(Path.GetDirectoryName(Manifest(year)));
                // Any earlier manifest is backed up before it is replaced. The snapshot in
                // previous also keeps it for Rollback.
                if (previous.Manifest != null) Backup(year, previous.Manifest, "install");
                AtomicWrite(Manifest(year), ManifestBytes(Path.Combine(release, Program.MainDll), year));
                // Reading the written manifest back through OwnedManifest confirms that the later
                // ownership checks will accept it.
                if (!OwnedManifest(Manifest(year))) throw new IOException("Manifest validation failed.");
                if (failAt == "after-manifest-" + year) throw new IOException("Injected registration failure.");
                Register(year, setup, release);
                if (failAt == "after-registration-" + year) throw new IOException("Injected post-registration failure.");
                return release;
            }
            finally
            {
                // The folder is checked again before the recursive delete, which matters in test
                // mode.
                if (Directory.Exists(staging)) { Guard(staging); Directory.Delete(staging, true); }
            }
        }

        /// <summary>
        /// Removes the manifest and uninstall entry for each selected year, after backing up the
        /// manifest. Release folders are left in place. The years are deduplicated and sorted, and
        /// a failure rolls back every touched year.
        /// </summary>
        internal void Uninstall(IEnumerable<int> selectedYears, string failAt)
        {
            var years = selectedYears.Distinct().OrderBy(y => y).ToArray();
            if (years.Length == 0) throw new InvalidOperationException("Select at least one installed VELVITEC version.");
            foreach (var year in years) { Program.RequireYear(year); CheckOwnership(year); }
            // Revit is checked after the ownership checks and before any snapshot or write.
            if (!test) Program.RequireRevitClosed();
            var before = years.ToDictionary(y => y, Snapshot);
            var touched = new List<int>();
            try
            {
                foreach (var year in years)
                {
                    touched.Add(year);
                    if (before[year].Manifest != null)
                    {
                        Backup(year, before[year].Manifest, "uninstall");
                        File.Delete(Manifest(year));
                    }
                    // With null values, the uninstall key or test entry is removed, even when no
                    // manifest existed.
                    RestoreRegistration(year, null);
                    if (failAt == "after-uninstall-" + year) throw new IOException("Injected uninstall failure.");
                }
            }
            catch (Exception ex)
            {
                Rollback(before, touched, ex);
                throw;
            }
        }

        /// <summary>
        /// A missing manifest is allowed. A manifest that exists but does not match OwnedManifest
        /// blocks the whole operation.
        /// </summary>
        private void CheckOwnership(int year)
        {
            if (File.Exists(Manifest(year)) && !OwnedManifest(Manifest(year)))
                throw new InvalidOperationException("Another add-in owns the Revit " + year + " manifest. No installation was changed.");
        }

        private InstallSnapshot Snapshot(int year)
        {
            return new InstallSnapshot
            {
                Manifest = File.Exists(Manifest(year)) ? File.ReadAllBytes(Manifest(year)) : null,
                Registration = ReadRegistration(year)
            };
        }

        /// <summary>
        /// Restores each touched year, newest first: the manifest is rewritten from the snapshot or
        /// deleted if there was none, and the registration is rewritten. Rollback errors are
        /// collected and do not stop the loop. If there are any, they are thrown together with the
        /// original error placed first. Otherwise the caller rethrows the original error.
        /// </summary>
        private void Rollback(Dictionary<int, InstallSnapshot> before, List<int> touched, Exception original)
        {
            var failures = new List<Exception>();
            foreach (var year in touched.AsEnumerable().Reverse())
            {
                try
                {
                    if (before[year].Manifest == null) { if (File.Exists(Manifest(year))) File.Delete(Manifest(year)); }
                    else AtomicWrite(Manifest(year), before[year].Manifest);
                    RestoreRegistration(year, before[year].Registration);
                }
                catch (Exception ex) { failures.Add(ex); }
            }
            if (failures.Count > 0)
            {
                failures.Insert(0, original);
                throw new AggregateException("Installation failed and recovery needs attention. Previous manifests are kept in VELVITEC backups.", failures);
            }
        }

        /// <summary>
        /// Each backup gets its own folder, named from the operation, a local timestamp down to
        /// milliseconds, the year and a random suffix, so backups made close together do not
        /// collide.
        /// </summary>
        private void Backup(int year, byte[] bytes, string operation)
        {
            var dir = Path.Combine(ApplicationRoot, "Backups", operation + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                year + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Guard(dir); Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "ArchThermalStudio.addin"), bytes);
        }

        /// <summary>
        /// Builds the manifest that OwnedManifest accepts in its AddInId layout: UTF-8 without a
        /// byte order mark, indented.
        /// </summary>
        private static byte[] ManifestBytes(string assembly, int year)
        {
            using (var ms = new MemoryStream())
            {
                var writer = XmlWriter.Create(ms, new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true
                });
                try
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("RevitAddIns");
                    writer.WriteStartElement("AddIn");
                    writer.WriteAttributeString("Type", "Application");
                    writer.WriteElementString("Name", "VELVITEC - Level up Tool");
                    writer.WriteElementString("Assembly", assembly);
                    writer.WriteElementString("FullClassName", Program.ClassName);
                    writer.WriteElementString("AddInId", Program.AddInId);
                    writer.WriteElementString("AllowLoadingIntoExistingSession", "No");
                    writer.WriteElementString("VendorId", "FWZ");
                    writer.WriteElementString("VendorDescription", "BELSALIA - VelviTec for Revit " + year);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                finally
                {
                    // The writer is disposed before ToArray so that all buffered output is flushed
                    // into the stream first.
                    writer.Dispose();
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes to a temporary file next to the target, then swaps it in, so the target holds
        /// either the old or the new contents in full. The finally block removes the temporary file
        /// if the swap did not consume it.
        /// </summary>
        private void AtomicWrite(string path, byte[] bytes)
        {
            Guard(path);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // File.Replace with a null backup path is used when the target exists, and File.Move
            // when it does not.
            try { if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns a copy of the year's values, or null if no key or entry exists. Environment
        /// names are not expanded, so expandable strings are written back by RestoreRegistration
        /// unchanged.
        /// </summary>
        private Dictionary<string, RegistrationValue> ReadRegistration(int year)
        {
            if (test)
            {
                if (!testRegistration.ContainsKey(year)) return null;
                return new Dictionary<string, RegistrationValue>(testRegistration[year]);
            }
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey(year)))
            {
                return key == null ? null : key.GetValueNames().ToDictionary(name => name, name => new RegistrationValue
                {
                    Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    Kind = key.GetValueKind(name)
                });
            }
        }

        /// <summary>
        /// Replaces the year's whole registration: the old key tree is deleted, even if it is
        /// absent, then the key is recreated from values. Null values leaves nothing.
        /// </summary>
        private void RestoreRegistration(int year, Dictionary<string, RegistrationValue> values)
        {
            if (test)
            {
                if (values == null) testRegistration.Remove(year);
                else testRegistration[year] = new Dictionary<string, RegistrationValue>(values);
                return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey(year), false);
            if (values == null) return;
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey(year)))
                foreach (var item in values) key.SetValue(item.Key, item.Value.Value, item.Value.Kind);
        }

        /// <summary>
        /// Writes the year's uninstall entry. Because it goes through RestoreRegistration, it
        /// replaces any values left from an earlier entry.
        /// </summary>
        private void Register(int year, string setup, string directory)
        {
            var values = new Dictionary<string, RegistrationValue>();
            values["DisplayName"] = StringValue("VELVITEC for Revit " + year);
            values["DisplayVersion"] = StringValue(Program.Version);
            values["Publisher"] = StringValue("BELSALIA");
            values["InstallLocation"] = StringValue(directory);
            // For example "<setup>" --uninstall 2026, which Main parses as uninstall mode for
            // 2026.
            values["UninstallString"] = StringValue("\"" + setup + "\" --uninstall " + year);
            values["DisplayIcon"] = StringValue(setup);
            values["InstallDate"] = StringValue(DateTime.Now.ToString("yyyyMMdd"));
            values["NoModify"] = new RegistrationValue { Value = 1, Kind = RegistryValueKind.DWord };
            values["NoRepair"] = new RegistrationValue { Value = 1, Kind = RegistryValueKind.DWord };
            RestoreRegistration(year, values);
        }

        private static RegistrationValue StringValue(string value)
        {
            return new RegistrationValue { Value = value, Kind = RegistryValueKind.String };
        }

        /// <summary>
        /// Returns a value as text, or null if the key or the value is absent. It reads from the
        /// same source as the engine, so in test mode it reads the in-memory registration.
        /// </summary>
        internal string RegistrationText(int year, string name)
        {
            var values = ReadRegistration(year);
            return values != null && values.ContainsKey(name) ? Convert.ToString(values[name].Value) : null;
        }
    }
}
