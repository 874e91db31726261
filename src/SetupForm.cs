/*
 * Builds the VELVITEC setup dialog, which installs into or removes from one Revit version per year
 * in Program.Years. One row is created per year from the folders that Program.Discover finds. Each
 * row keeps its own draft path and validity flag. A single shared text box edits the draft of
 * whichever row is active. Typing is debounced by a timer, and committing a draft resolves which
 * Revit year the folder belongs to, which may move the path onto a different row. Execute checks
 * every selected path again, then calls InstallEngine and locks the form so it cannot be run
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ElriFen {
/// <summary>
/// Holds all per-row state in RevitRow objects, and routes events from rows, the path box and the
/// buttons through ShowPath, CommitDraft and UpdateAction.
/// </summary>
internal sealed class SetupForm : Form {
    private readonly bool uninstall;
    private readonly Label status;
    private readonly ModernButton action;
    private readonly ModernButton close;
    private readonly ModernButton browse;
    private readonly TextBox selectedPath;
    private readonly RoundedPanel pathFrame;
    private readonly Label poweredBy;
    private readonly Label versionLabel;
    private readonly PictureBox footerLogo;
    private readonly Image brandLogo;
    private readonly Icon setupIcon;
    private readonly ToolTip hints = new ToolTip();
    /// <summary>
    /// Debounce timer: PathChanged restarts it on every edit, so a typed path is committed only
    /// after 400 ms without further changes.
    /// </summary>
    private readonly System.Windows.Forms.Timer pathTimer = new System.Windows.Forms.Timer { Interval = 400 };
    private readonly List<RevitRow> rows = new List<RevitRow>();
    /// <summary>
    /// The row whose DraftPath is currently shown in selectedPath; path edits, Browse and the Enter
    /// and Escape keys act on it.
    /// </summary>
    private RevitRow activeRow;
    /// <summary>
    /// The row waiting for the debounce timer to commit its draft; the Tick handler clears it
    /// before committing.
    /// </summary>
    private RevitRow pendingRow;
    /// <summary>
    /// Set while code changes the text box or a check box itself, so PathChanged and CheckedChanged
    /// do not treat those changes as user input.
    /// </summary>
    private bool loadingPath;
    /// <summary>
    /// Set after a successful Execute; most handlers then return early, which freezes the form.
    /// </summary>
    private bool completed;
    internal SetupForm(bool uninstall, int onlyYear) {
        this.uninstall = uninstall;
        SuspendLayout();
        Text = "ElriFen";
        BackColor = Color.White;
        ForeColor = Color.FromArgb(26, 47, 57);
        Font = new Font("Segoe UI", 10F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(580, 432);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The icon is cloned so it stays usable after the stream and the loaded icon are disposed;
        // the clone is owned by the form and disposed in Dispose.
        using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElriFen.ico"))
        using (var loadedIcon = new Icon(iconStream, SystemInformation.IconSize))
            setupIcon = (Icon)loadedIcon.Clone();
        Icon = setupIcon;
        ShowIcon = false;
        // The logo is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream kept open; if the resource is missing, brandLogo stays null and the footer
        // picture is empty.
        using (var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelsaliaLogo.png"))
        if (logoStream != null)
        using (var originalLogo = Image.FromStream(logoStream))
            brandLogo = new Bitmap(originalLogo);

        Controls.Add(Label("VELVITEC", 24, 19, 420, 45, 26, FontStyle.Bold));
        Controls.Add(Label(uninstall ? "Select versions to remove:" : "Select Revit versions to install:",
            24, 90, 532, 24, 11, FontStyle.Regular));
        // detected maps each year to its found folder, or to null when no folder was found.
        var detected = Program.Discover(Program.CandidatePaths, Program.ValidRevit);
        var engine = new InstallEngine(null);
        foreach (int year in Program.Years) {
            // When uninstalling, a row qualifies if the engine owns its manifest or a registration
            // DisplayName exists; when installing, it qualifies only if a folder was detected.
            bool eligible = uninstall
                ? engine.OwnedManifest(engine.Manifest(year)) || engine.RegistrationText(year, "DisplayName") != null
                : detected[year] != null;
            // Rows are stacked 38 px apart from Top 122, so the third row sits at 122 + 2*38 =
            // 198. A check box is enabled and checked only when the row qualifies and onlyYear is
            // 0 or equals its year; with onlyYear 2026, every other row stays off.
            var row = new RevitRow {
                Year = year, Directory = detected[year], DraftPath = detected[year] ?? "",
                PathValid = detected[year] != null,
                Frame = new RoundedPanel {
                    Left = 24, Top = 122 + rows.Count * 38, Width = 532, Height = 32,
                    FillColor = Color.FromArgb(246, 248, 249), CornerRadius = 8,
                    TabStop = !uninstall,
                    AccessibleName = "Revit " + year + " installation folder",
                    TabIndex = rows.Count * 2
                },
                Check = new ModernCheckBox {
                    Text = "Revit " + year, Left = 11, Top = 1, Width = 200, Height = 30,
                    Font = new Font("Segoe UI", 10.5F), Enabled = eligible && (onlyYear == 0 || onlyYear == year),
                    Checked = eligible && (onlyYear == 0 || onlyYear == year), TabIndex = 0
                },
                State = Label(eligible ? (uninstall ? "VELVITEC installed" : "Detected") : "Not installed",
                    334, 1, 185, 30, 9.5F, FontStyle.Regular)
            };
            // Keyboard focus on the frame is allowed only in install mode, which matches TabStop
            // above.
            if (!uninstall) row.Frame.EnableKeyboardFocus();
            row.State.TextAlign = ContentAlignment.MiddleRight;
            row.State.ForeColor = eligible ? Color.FromArgb(17, 133, 86) : Color.FromArgb(108, 122, 131);
            row.Frame.Highlighted = row.Check.Checked;
            // Skipped while loadingPath is set, so a check made by CommitDraft does not start a
            // second ShowPath and UpdateAction pass.
            row.Check.CheckedChanged += delegate {
                if (completed || loadingPath) return;
                row.Frame.Highlighted = row.Check.Checked;
                row.Frame.Invalidate(true);
                ShowPath(row);
                UpdateAction();
            };
            row.Check.Enter += delegate { if (!completed) ShowPath(row); };
            row.Frame.Click += delegate { if (!completed) { ShowPath(row); selectedPath.Focus(); } };
            row.Frame.Enter += delegate { if (!completed) ShowPath(row); };
            row.Frame.KeyDown += delegate(object sender, KeyEventArgs args) {
                if (!completed && args.KeyCode == Keys.Return) { ShowPath(row); selectedPath.Focus(); args.SuppressKeyPress = true; }
            };
            row.State.Click += delegate { if (!completed) { ShowPath(row); selectedPath.Focus(); } };
            hints.SetToolTip(row.Frame, "Choose the Revit " + year + " row to view or type its installation folder.");
            hints.SetToolTip(row.Check, "Include Revit " + year + " in this installation.");
            row.Frame.Controls.Add(row.Check);
            row.Frame.Controls.Add(row.State);
            Controls.Add(row.Frame);
            rows.Add(row);
        }
        pathFrame = new RoundedPanel {
            Left = 24, Top = 244, Width = 410, Height = 34,
            CornerRadius = 7, TabIndex = 6
        };
        selectedPath = new PathTextBox {
            Left = 11, Top = 8, Width = 388, BorderStyle = BorderStyle.None,
            ReadOnly = uninstall, TabStop = !uninstall, BackColor = Color.White,
            ForeColor = ForeColor, Font = new Font("Segoe UI", 10F),
            AccessibleName = "Revit installation folder", ShortcutsEnabled = true, TabIndex = 0
        };
        selectedPath.TextChanged += PathChanged;
        selectedPath.Enter += delegate { pathFrame.EditorFocused = true; pathFrame.Invalidate(); };
        // Leaving the box commits the draft and shows any error, but only when it differs from the
        // row's confirmed Directory.
        selectedPath.Leave += delegate {
            pathFrame.EditorFocused = false;
            pathFrame.Invalidate();
            if (!loadingPath && !completed && !uninstall && activeRow != null
                && activeRow.DraftPath != (activeRow.Directory ?? ""))
                CommitDraft(activeRow, true);
        };
        selectedPath.KeyDown += delegate(object sender, KeyEventArgs args) {
            if (args.Control && args.KeyCode == Keys.A) {
                selectedPath.SelectAll(); args.SuppressKeyPress = true;
            }
            // Enter cancels the pending debounce and commits at once with errors shown; a null
            // activeRow makes CommitDraft return without doing anything.
            if (args.KeyCode == Keys.Return) {
                pathTimer.Stop();
                CommitDraft(activeRow, true);
                args.SuppressKeyPress = true;
            }
            // Escape drops the pending commit and restores the last confirmed folder and its
            // validity.
            if (args.KeyCode == Keys.Escape && activeRow != null && !uninstall && !completed) {
                pathTimer.Stop(); pendingRow = null;
                activeRow.DraftPath = activeRow.Directory ?? "";
                activeRow.PathValid = activeRow.Directory != null;
                RenderRow(activeRow); ShowPath(activeRow);
                SetStatus(ReadyMessage, false); UpdateAction();
                args.SuppressKeyPress = true;
            }
        };
        pathFrame.Controls.Add(selectedPath);
        Controls.Add(pathFrame);
        browse = new ModernButton {
            Text = "Browse...", Left = 444, Top = 244, Width = 112, Height = 34,
            Enabled = !uninstall, Visible = !uninstall, TabIndex = 7
        };
        browse.Click += delegate { Browse(); };
        Controls.Add(browse);
        hints.SetToolTip(browse, "Choose a Revit installation folder. Its version is detected automatically.");
        status = Label(ReadyMessage, 24, 290, 532, 22, 9F, FontStyle.Regular);
        Controls.Add(status);
        action = new ModernButton {
            Text = uninstall ? "Uninstall VELVITEC" : "Install VELVITEC",
            Left = 24, Top = 322, Width = 352, Height = 40, Primary = true,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), TabIndex = 8
        };
        action.Click += Execute;
        Controls.Add(action);
        close = new ModernButton { Text = "Close", Left = 388, Top = 322, Width = 168, Height = 40, TabIndex = 9 };
        close.Click += delegate { Close(); };
        Controls.Add(close);
        CancelButton = close;
        poweredBy = Label("powered by", 335, 392, 73, 22, 8.5F, FontStyle.Regular);
        poweredBy.TextAlign = ContentAlignment.MiddleRight;
        Controls.Add(poweredBy);
        footerLogo = new PictureBox {
            Left = 418, Top = 392, Width = 138, Height = 22, Image = brandLogo,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
        };
        Controls.Add(footerLogo);
        versionLabel = Label("v1.0.0", 24, 392, 140, 22, 9F, FontStyle.Regular);
        versionLabel.TextAlign = ContentAlignment.MiddleLeft;
        Controls.Add(versionLabel);
        hints.SetToolTip(versionLabel, "VELVITEC package " + Program.Version);
        pathTimer.Tick += delegate {
            pathTimer.Stop();
            var row = pendingRow; pendingRow = null;
            if (row != null) CommitDraft(row, false);
        };
        // Starts on the last checked row, or on the last row if none is checked.
        ShowPath(rows.LastOrDefault(r => r.Check.Checked) ?? rows.Last());
        UpdateAction();
        ResumeLayout(false);
        PerformLayout();
        // Focus is given to the action button when it is usable, otherwise to the path box; the
        // default row is then shown again so activeRow and the text match it.
        Shown += delegate {
            if (action.Enabled) action.Focus(); else selectedPath.Focus();
            ShowPath(rows.LastOrDefault(r => r.Check.Checked) ?? rows.Last());
        };
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        base.OnPaintBackground(e);
        // Drawing uses the 580-wide design size, scaled to the real width; a client width of 870
        // gives a scale of 1.5.
        float scale = ClientSize.Width / 580F;
        var state = e.Graphics.Save();
        try {
            e.Graphics.ScaleTransform(scale, scale);
            using (Brush band = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, 580, 78), Color.FromArgb(240, 252, 254),
                Color.FromArgb(220, 248, 253), 0F))
                e.Graphics.FillRectangle(band, 0, 0, 580, 78);
        } finally { e.Graphics.Restore(state); }
    }
    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Centers the text box inside its frame, with 2 px as the lowest Top; a frame of height 34
        // and a preferred height of 20 give Top 7.
        if (selectedPath != null && pathFrame != null)
            selectedPath.Top = Math.Max(2, (pathFrame.Height - selectedPath.PreferredHeight) / 2);
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // References to the form icon and the footer image are cleared before the objects they
            // point to are disposed.
            pathTimer.Dispose(); hints.Dispose(); Icon = null;
            if (setupIcon != null) setupIcon.Dispose();
            if (footerLogo != null) footerLogo.Image = null;
            if (brandLogo != null) brandLogo.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Label factory shared by every text label; it gives a transparent background and Segoe UI at
    /// the requested size and style.
    /// </summary>
    private static Label Label(string text, int left, int top, int width, int height, float size, FontStyle style) {
        return new Label {
            Text = text, Left = left, Top = top, Width = width, Height = height,
            BackColor = Color.Transparent, Font = new Font("Segoe UI", size, style)
        };
    }
    private string ReadyMessage {
        get {
            return uninstall
                ? "Save your projects and close Revit before continuing."
                : "Changes take effect the next time you open Revit.";
        }
    }
    private void RenderRow(RevitRow row) {
        if (!uninstall) {
            row.State.Text = row.PathValid ? "Detected" : "Not installed";
            row.State.ForeColor = row.PathValid ? Color.FromArgb(17, 133, 86) : Color.FromArgb(108, 122, 131);
        }
        row.Frame.Highlighted = row.Check.Checked;
        row.Frame.Invalidate(true);
    }
    private void UpdateAction() {
        if (action == null) return;
        // Only rows that are enabled and checked count; installing also needs every one of them to
        // have a valid path.
        var selected = rows.Where(r => r.Check.Enabled && r.Check.Checked).ToArray();
        action.Enabled = !completed && selected.Length > 0 && (uninstall || selected.All(r => r.PathValid));
    }
    private void ShowPath(RevitRow row) {
        // activeRow is recorded even before selectedPath exists, so the constructor can pick a row
        // early.
        if (completed || row == null) return;
        activeRow = row;
        if (selectedPath == null) return;
        // Guards the Text assignment so PathChanged ignores it and the row is not marked invalid.
        loadingPath = true;
        try {
            selectedPath.Text = row.DraftPath ?? "";
            selectedPath.AccessibleName = "Revit " + row.Year + " installation folder";
            hints.SetToolTip(selectedPath,
                "Revit " + row.Year + ": type or paste its installed application folder. " +
                "Enter validates; Escape restores the previous path.");
        } finally { loadingPath = false; }
    }
    private void PathChanged(object sender, EventArgs args) {
        // Every user edit marks the row invalid until a commit succeeds, which disables the action
        // button in the meantime.
        if (loadingPath || completed || uninstall || activeRow == null) return;
        activeRow.DraftPath = selectedPath.Text;
        activeRow.PathValid = false;
        pendingRow = activeRow;
        pathTimer.Stop();
        pathTimer.Start();
        UpdateAction();
    }
    /// <summary>
    /// Returns false only when the draft cannot be resolved to a Revit folder. If the folder
    /// belongs to another year, the source row goes back to its previous Directory and the matching
    /// row takes the path and is checked. For example, a 2026 folder typed into the 2025 row moves
    /// to the 2026 row, and the text box switches to 2026 if 2025 was active.
    /// </summary>
    private bool CommitDraft(RevitRow row, bool showError) {
        if (uninstall || completed || row == null) return true;
        // Nothing to do when the draft already equals a confirmed directory.
        if (row.PathValid && row.DraftPath == row.Directory) return true;
        string directory;
        int year;
        if (!RevitPathInput.TryResolve(row.DraftPath, Program.ValidRevit, out directory, out year)) {
            row.PathValid = false; RenderRow(row); UpdateAction();
            if (showError) SetStatus("Choose an installed 64-bit Revit 2025, 2026 or 2027 folder.", true);
            return false;
        }
        var target = rows.Single(r => r.Year == year);
        if (target != row) { row.DraftPath = row.Directory ?? ""; row.PathValid = row.Directory != null; RenderRow(row); }
        target.Directory = directory; target.DraftPath = directory; target.PathValid = true;
        // The earlier loadingPath value is restored rather than cleared, so a caller that already
        // set it keeps its guard.
        bool old = loadingPath; loadingPath = true;
        try { target.Check.Enabled = true; target.Check.Checked = true; } finally { loadingPath = old; }
        RenderRow(target);
        if (activeRow == row) ShowPath(target);
        SetStatus(ReadyMessage, false);
        UpdateAction();
        return true;
    }
    private void SetStatus(string message, bool error) {
        status.ForeColor = error ? Color.FromArgb(168, 51, 44) : ForeColor;
        status.Text = message;
        // The status label grows to fit wrapped text, and the extra height pushes the buttons, the
        // footer and the window down. At scale 1, a preferred height of 40 gives a height of 44
        // and an extra of 22, so the buttons move to 344, the footer to 414 and the client height
        // to 454.
        float scale = ClientSize.Width / 580F;
        var preferred = status.GetPreferredSize(new Size(status.Width, 0));
        status.Height = Math.Max((int)Math.Ceiling(22 * scale), preferred.Height + (int)Math.Ceiling(4 * scale));
        int extra = Math.Max(0, status.Height - (int)Math.Ceiling(22 * scale));
        action.Top = close.Top = (int)Math.Round(322 * scale) + extra;
        poweredBy.Top = footerLogo.Top = versionLabel.Top = (int)Math.Round(392 * scale) + extra;
        ClientSize = new Size(ClientSize.Width, (int)Math.Round(432 * scale) + extra);
    }
    private void Browse() {
        if (completed || uninstall) return;
        pathTimer.Stop();
        try {
            // The picker opens at the current text; a null result means the user cancelled, and
            // the draft is left as it was.
            var path = ModernFolderPicker.SelectFolder(this, selectedPath.Text);
            if (path == null) return;
            var row = activeRow;
            row.DraftPath = path; row.PathValid = false; ShowPath(row);
            CommitDraft(row, true);
        } catch (Exception error) { SetStatus(error.Message, true); }
    }
    /// <summary>
    /// Checks each checked row again before running: when installing, the resolved year must equal
    /// the row's year, otherwise the row is marked invalid and the error is shown in the status
    /// line. A payload is read for each selected year. On success the form is locked; on failure
    /// UpdateAction decides whether the button is enabled again.
    /// </summary>
    private void Execute(object sender, EventArgs args) {
        if (completed) return;
        pathTimer.Stop();
        // Disabled at once so the button cannot be clicked again while the engine runs.
        action.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try {
            var selected = new Dictionary<int, string>();
            foreach (var row in rows.Where(r => r.Check.Enabled && r.Check.Checked)) {
                if (uninstall) {
                    selected.Add(row.Year, row.Directory);
                } else {
                    string directory; int year;
                    if (!RevitPathInput.TryResolve(row.DraftPath, Program.ValidRevit, out directory, out year) || year != row.Year) {
                        row.PathValid = false; RenderRow(row);
                        throw new InvalidOperationException("Choose the installed 64-bit Revit " + row.Year + " folder before continuing.");
                    }
                    row.Directory = directory; row.PathValid = true;
                    selected.Add(row.Year, directory);
                }
            }
            var engine = new InstallEngine(null);
            if (uninstall) engine.Uninstall(selected.Keys, null);
            else engine.Install(
                selected.Keys.ToDictionary(y => y, Program.ReadPayload),
                selected, null);
            completed = true;
            SetStatus(uninstall
                ? "VELVITEC was removed from the selected versions. Backups were kept."
                : "Installed for Revit " + string.Join(", ", selected.Keys) + ". Restart Revit to use VELVITEC.", false);
            action.Text = uninstall ? "Uninstalled" : "Installation complete";
            // After completion every row, the path box and Browse are disabled or taken out of the
            // tab order, leaving only Close active.
            foreach (var row in rows) { row.Check.Enabled = false; row.Frame.TabStop = false; }
            selectedPath.ReadOnly = true; selectedPath.TabStop = false; browse.Enabled = false;
        } catch (Exception error) { SetStatus(error.Message, true); UpdateAction(); }
        finally { Cursor = Cursors.Default; }
    }
}
}
