using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElriFen.Tests {
/// <summary>
/// Drives the window in-process, as Program.Main creates it. tests/run gives the run a fresh HOME, so AppData and
/// the registry are the test's own, and builds the stand-in Revit folders that these tests use.
/// </summary>
public class SetupFormTests {
    /// <summary>
    /// Resolved four levels above the test binaries' folder, so it depends on where the build puts
    /// its output.
    /// </summary>
    private static string RevitFolder(int year) {
        return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Revit/bin", year.ToString()));
    }
    /// <summary>
    /// xUnit creates a new instance for each test, so this registration runs before every test.
    /// </summary>
    public SetupFormTests() {
        // The stand-in Revit.exe records its folder in the registry, as Revit's own setup does.
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(RevitFolder(2026), "Revit.exe") + "\"") { UseShellExecute = false }))
            process.WaitForExit();
    }
    /// <summary>
    /// Reads private fields by name, so renaming a field in SetupForm fails these tests only at run
    /// time.
    /// </summary>
    private static T Field<T>(SetupForm form, string name) {
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
    private static CheckBox Row(SetupForm form, int year) {
        // Single throws when no row, or more than one row, has that caption.
        return form.Controls.OfType<RoundedPanel>().SelectMany(p => p.Controls.OfType<CheckBox>()).Single(c => c.Text == "Revit " + year);
    }
    private static void Press(Control control, Keys key) {
        // OnKeyDown is protected, so it is invoked through reflection to send a key without a
        // message loop.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) });
    }
    [Fact]
    public void InstallButtonInstallsForTheDetectedRevit() {
        using (var form = new SetupForm(false, 0)) {
            form.Show();
            Assert.True(Row(form, 2026).Checked);
            Field<Button>(form, "action").PerformClick();
            var engine = new InstallEngine(null);
            Assert.True(engine.OwnedManifest(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", "2026", "ArchThermalStudio.addin")));
            Assert.Equal("VELVITEC for Revit 2026", engine.RegistrationText(2026, "DisplayName"));
            Assert.StartsWith("Installed for Revit 2026. ", Field<Label>(form, "status").Text);
            // An index in lowercase hex installs too, the second time over its existing release folder.
            var lowercase = Program.ReadPayload(2026);
            lowercase.ForEach(file => file.Hash = file.Hash.ToLowerInvariant());
            for (var time = 0; time < 2; time++)
                engine.Install(new Dictionary<int, List<PayloadFile>> { { 2026, lowercase } },
                    new Dictionary<int, string> { { 2026, RevitFolder(2026) } }, null);
        }
    }
    [Fact]
    public void TypedFolderGoesToItsOwnYearAndAForeignFolderIsRefused() {
        using (var form = new SetupForm(false, 0)) {
            form.Show();
            var box = Field<TextBox>(form, "selectedPath");
            Assert.Equal(RevitFolder(2026), box.Text);
            box.Text = RevitFolder(2025);
            Press(box, Keys.Return);
            Assert.True(Row(form, 2025).Checked);
            // Typing the 2025 folder must leave the 2026 row's folder unchanged.
            Assert.Equal(RevitFolder(2026), Field<List<RevitRow>>(form, "rows").Single(r => r.Year == 2026).Directory);
            box.Text = Path.GetTempPath();
            Press(box, Keys.Return);
            // Compared word for word, so any change to this message needs the same change here.
            Assert.Equal("Choose an installed 64-bit Revit 2025, 2026 or 2027 folder.", Field<Label>(form, "status").Text);
            Assert.False(Field<Button>(form, "action").Enabled);
        }
    }
    [Fact]
    public void UninstallButtonRemovesTheAddInAndKeepsABackup() {
        var engine = new InstallEngine(null);
        engine.Install(new Dictionary<int, List<PayloadFile>> { { 2026, Program.ReadPayload(2026) } },
            new Dictionary<int, string> { { 2026, RevitFolder(2026) } }, null);
        // Read before uninstalling, so the backup copy can be compared byte for byte.
        var manifest = File.ReadAllBytes(engine.Manifest(2026));
        using (var form = new SetupForm(true, 2026)) {
            form.Show();
            Assert.True(Row(form, 2026).Enabled && Row(form, 2026).Checked);
            Field<Button>(form, "action").PerformClick();
        }
        Assert.False(File.Exists(engine.Manifest(2026)));
        Assert.Null(engine.RegistrationText(2026, "DisplayName"));
        Assert.Contains(Directory.GetDirectories(Path.Combine(engine.ApplicationRoot, "Backups"), "uninstall-*-2026-*"),
            backup => File.ReadAllBytes(Path.Combine(backup, "ArchThermalStudio.addin")).SequenceEqual(manifest));
    }
}
}
