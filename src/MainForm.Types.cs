/*
 * Defines the data shapes for migration reports, package manifests and source discovery, together
 * with the helper controls nested in MainForm. Worker code reports progress through UiProgress,
 * which drops repeated reports and posts the rest to the form's UI thread. FolderListBox draws its
 * own rows and exposes each row to screen readers through custom accessible objects.
 * ProgressStrip, SettingsButton, AtmospherePanel and LogoPanel do their own painting with fixed
 * colours. MigrationReport collects entries into five lists and renders them either as a short
 * count summary or as a full sectioned text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TeldeVik
{
    public enum InstallMode { Unknown, Clean, Migrate }

    /// <summary>
    /// HasNotices counts only pending, skipped and warnings, so a report with imported and adapted
    /// entries alone has no notices; with imported 5, skipped 1 and the rest empty, it is true.
    /// </summary>
    public sealed class MigrationReport
    {
        /// <summary>
        /// Set to local time when the object is built; ToText formats it with the sortable "s"
        /// pattern (yyyy-MM-ddTHH:mm:ss).
        /// </summary>
        public DateTime createdAt { get; set; } = DateTime.Now;
        public string preferredRazorProfile { get; set; }
        public List<string> imported { get; set; } = new List<string>();
        public List<string> adapted { get; set; } = new List<string>();
        public List<string> pending { get; set; } = new List<string>();
        public List<string> skipped { get; set; } = new List<string>();
        public List<string> warnings { get; set; } = new List<string>();
        public bool HasNotices { get { return pending.Count + skipped.Count + warnings.Count > 0; } }
        /// <summary>
        /// Uses a literal CRLF between counts, while ToText joins its lines with
        /// Environment.NewLine.
        /// </summary>
        public string Summary() { return "Importado: " + imported.Count + "\r\nAdaptado: " + adapted.Count + "\r\nPendente para o primeiro login: " + pending.Count + "\r\nNão importado: " + skipped.Count + "\r\nAvisos: " + warnings.Count; }
        public string ToText()
        {
            // Starts with a title line, a date line and a blank separator before the sections.
            var lines = new List<string> { "Days of Britannia - Relatório de migração", "Data: " + createdAt.ToString("s"), "" };
            // Sections always appear in this fixed order, whether or not they have entries.
            Add(lines, "IMPORTADO", imported); Add(lines, "ADAPTADO", adapted); Add(lines, "PENDENTE PARA O PRIMEIRO LOGIN", pending); Add(lines, "NÃO IMPORTADO", skipped); Add(lines, "AVISOS", warnings);
            return string.Join(Environment.NewLine, lines);
        }
        /// <summary>
        /// Writes the title, then each entry prefixed with "- ", or a single placeholder line when
        /// the list is empty, then a blank line; entries ["a","b"] produce the title, "- a", "- b"
        /// and "".
        /// </summary>
        static void Add(List<string> lines, string title, List<string> entries) { lines.Add(title); if (entries.Count == 0) lines.Add("- Nenhum item"); else lines.AddRange(entries.ConvertAll(v => "- " + v)); lines.Add(""); }
    }

    /// <summary>
    /// These classes are plain property bags with no behaviour; their lowercase property names are
    /// kept as they stand.
    /// </summary>
    public sealed class UoInventoryItem { public string relativePath { get; set; } public string package { get; set; } public long bytes { get; set; } public string sha256 { get; set; } }
    public sealed class UoPackageAsset { public string name { get; set; } public string fileName { get; set; } public string url { get; set; } public string sha256 { get; set; } public long bytes { get; set; } public long expandedBytes { get; set; } public int fileCount { get; set; } }
    public sealed class UoPackageInventory { public string fileName { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// Holds package-wide totals and essential file names, a nested inventory reference, and one
    /// asset entry per downloadable package.
    /// </summary>
    public sealed class UoPackageManifest { public int schemaVersion { get; set; } public string version { get; set; } public int sanitizedFileCount { get; set; } public long expandedBytes { get; set; } public long downloadBytes { get; set; } public UoPackageInventory inventory { get; set; } public string[] essentialFiles { get; set; } public UoPackageAsset[] packages { get; set; } }
    public sealed class Package { public string name { get; set; } public string url { get; set; } public string sha256 { get; set; } }
    public sealed class LauncherUpdate { public string version { get; set; } public string url { get; set; } public bool required { get; set; } public string message { get; set; } public string sha256 { get; set; } }
    /// <summary>
    /// The launcher entry carries an optional self-update with its own checksum and a required
    /// flag.
    /// </summary>
    public sealed class Manifest { public string version { get; set; } public Package[] packages { get; set; } public LauncherUpdate launcher { get; set; } }
    public sealed class SourceDiscovery { public string installationRoot { get; set; } public string classicUo { get; set; } public string uo { get; set; } public string razor { get; set; } }

    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Pairs a percentage with a message so one IProgress report carries both.
        /// </summary>
        sealed class InstallProgress { public int Percent { get; set; } public string Message { get; set; } }

        /// <summary>
        /// Can be called from any thread: it filters out repeated reports and posts the rest to the
        /// form asynchronously.
        /// </summary>
        sealed class UiProgress : IProgress<InstallProgress>
        {
            /// <summary>
            /// lastPercent starts at -1, so the first report never matches the stored pair and
            /// always goes through.
            /// </summary>
            readonly MainForm owner; string lastMessage; readonly object sync = new object(); int lastPercent = -1;
            public UiProgress(MainForm owner) { this.owner = owner; }
            public void Report(InstallProgress value)
            {
                // BeginInvoke needs a live window handle, so reports made before the handle exists
                // or after disposal are dropped.
                if (value == null || owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated) return;
                // The lock keeps the percent and message pair consistent when several threads
                // report; reporting (40,"Copiando") twice posts once, while (40,"Extraindo") after
                // it posts again.
                lock (sync) { if (lastPercent == value.Percent && string.Equals(lastMessage, value.Message, StringComparison.Ordinal)) return; lastPercent = value.Percent; lastMessage = value.Message; }
                // BeginInvoke queues the update without blocking the worker;
                // InvalidOperationException covers a handle destroyed between the check above and
                // this call.
                try { owner.BeginInvoke(new Action(() => owner.ReportProgress(value.Percent, value.Message))); } catch (InvalidOperationException) { }
            }
        }

        sealed class PatchBlock { public string kind { get; set; } public string text { get; set; } }

        /// <summary>
        /// Derives from IOException, so handlers for general IO failures also catch it; Required
        /// and Available hold the byte counts to show the user.
        /// </summary>
        sealed class InsufficientDiskSpaceException : IOException { public readonly long Required; public readonly long Available; public InsufficientDiskSpaceException(long required, long available) : base("Espaço insuficiente.") { Required = required; Available = available; } }
        /// <summary>
        /// Each enum lists the choices offered by a recovery or source prompt, with Cancel as the
        /// default value 0.
        /// </summary>
        enum UoSourceDecision { Cancel, Locate, Download }
        enum UoPackageRecoveryDecision { Cancel, Locate, Retry }
        enum UoDownloadRecoveryDecision { Cancel, Locate, OpenOfficialPage }
        enum UoInstallerRecoveryDecision { Cancel, Locate, RetryInstaller }

        /// <summary>
        /// ToString returns Label, so the list shows the label while Path stays hidden.
        /// </summary>
        sealed class FolderEntry
        {
            public readonly string Label;
            public readonly string Path;
            public FolderEntry(string label, string path) { Label = label; Path = path; }
            public override string ToString() { return Label; }
        }

        sealed class FolderListBox : ListBox
        {
            public FolderListBox()
            {
                AccessibleName = "Pastas e unidades";
                AccessibleRole = AccessibleRole.List;
                BorderStyle = BorderStyle.FixedSingle;
                BackColor = Color.FromArgb(12, 38, 46);
                ForeColor = Color.FromArgb(220, 224, 215);
                Font = new Font("Segoe UI", 9.5f);
                // Owner drawing with a fixed 28-pixel row means OnDrawItem paints every row;
                // IntegralHeight off stops the control from snapping its height to whole rows.
                DrawMode = DrawMode.OwnerDrawFixed;
                ItemHeight = 28;
                IntegralHeight = false;
                SelectionMode = SelectionMode.One;
            }

            protected override AccessibleObject CreateAccessibilityInstance()
            {
                return new FolderListAccessibleObject(this);
            }

            protected override void OnDrawItem(DrawItemEventArgs e)
            {
                // The index is -1 when the list is empty, and there is nothing to draw then.
                if (e.Index < 0) return;
                e.DrawBackground();
                var entry = Items[e.Index] as FolderEntry;
                // Items that are not FolderEntry fall back to their string form, matching the
                // accessible Name below.
                string label = entry == null ? Convert.ToString(Items[e.Index]) : entry.Label;
                Color color = (e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(245, 225, 170) : ForeColor;
                // The text sits 10 px from the left and 4 px short of the right edge (width minus
                // 14), with an ellipsis when the label is too long.
                TextRenderer.DrawText(e.Graphics, "▸   " + label, Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height), color, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
            }

            /// <summary>
            /// Reports the list as a List role whose children are created on demand, one per item.
            /// </summary>
            sealed class FolderListAccessibleObject : ControlAccessibleObject
            {
                readonly FolderListBox owner;
                public FolderListAccessibleObject(FolderListBox owner) : base(owner) { this.owner = owner; }
                public override AccessibleRole Role { get { return AccessibleRole.List; } }
                public override string Name { get { return "Pastas e unidades"; } set { } }
                public override int GetChildCount() { return owner.Items.Count; }
                /// <summary>
                /// Returns null for an index outside the current item range instead of throwing.
                /// </summary>
                public override AccessibleObject GetChild(int index)
                {
                    if (index < 0 || index >= owner.Items.Count) return null;
                    return new FolderItemAccessibleObject(owner, index);
                }
            }

            /// <summary>
            /// Stores only the row index and reads the item whenever it is queried, so name and
            /// state follow the list's current contents.
            /// </summary>
            sealed class FolderItemAccessibleObject : AccessibleObject
            {
                readonly FolderListBox owner;
                readonly int index;
                public FolderItemAccessibleObject(FolderListBox owner, int index) { this.owner = owner; this.index = index; }
                public override AccessibleRole Role { get { return AccessibleRole.ListItem; } }
                public override string Name { get { var entry = owner.Items[index] as FolderEntry; return entry == null ? Convert.ToString(owner.Items[index]) : entry.Label; } set { } }
                public override AccessibleStates State
                {
                    get
                    {
                        AccessibleStates states = AccessibleStates.Focusable | AccessibleStates.Selectable;
                        if (owner.SelectedIndex == index) states |= AccessibleStates.Selected;
                        // Focused is reported only while the list holds focus and this row is the
                        // selected one.
                        if (owner.Focused && owner.SelectedIndex == index) states |= AccessibleStates.Focused;
                        return states;
                    }
                }
                public override Rectangle Bounds
                {
                    get
                    {
                        // Without a handle no item rectangle exists, so empty bounds are returned.
                        if (!owner.IsHandleCreated) return Rectangle.Empty;
                        Rectangle bounds = owner.GetItemRectangle(index);
                        // GetItemRectangle gives client coordinates; accessibility clients expect
                        // screen coordinates.
                        return owner.RectangleToScreen(bounds);
                    }
                }
                public override void Select(AccessibleSelection flags)
                {
                    owner.SelectedIndex = index;
                    if ((flags & AccessibleSelection.TakeFocus) != 0) owner.Focus();
                }
                public override string DefaultAction { get { return "Abrir"; } }
                public override void DoDefaultAction()
                {
                    owner.SelectedIndex = index;
                    owner.Focus();
                    // Selects and focuses the row, then sends an Enter key and waits for it to be
                    // processed, so the list's own Enter handling opens the item as if the user
                    // pressed the key.
                    SendKeys.SendWait("{ENTER}");
                }
            }
        }

        delegate bool EnumProc(IntPtr h, IntPtr p);

        sealed class ProgressStrip : Control
        {
            int value;
            /// <summary>
            /// The value is clamped to 0–100 (130 becomes 100, -5 becomes 0), and each change
            /// triggers a repaint.
            /// </summary>
            public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
            /// <summary>
            /// User painting with double buffering avoids flicker while the value changes often.
            /// </summary>
            public ProgressStrip() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.FromArgb(18, 48, 55); AccessibleName = "Progresso da instalação"; AccessibleRole = AccessibleRole.ProgressBar; }
            internal int CurrentValue { get { return value; } }
            protected override AccessibleObject CreateAccessibilityInstance() { return new ProgressAccessibleObject(this); }
            sealed class ProgressAccessibleObject : ControlAccessibleObject
            {
                readonly ProgressStrip owner;
                public ProgressAccessibleObject(ProgressStrip owner) : base(owner) { this.owner = owner; }
                public override AccessibleRole Role { get { return AccessibleRole.ProgressBar; } }
                public override string Name { get { return "Progresso da instalação"; } set { } }
                /// <summary>
                /// Screen readers read the value as text, such as "45%".
                /// </summary>
                public override string Value { get { return owner.CurrentValue + "%"; } set { } }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The fill width is proportional to the client width; at 300 px and 45 it is
                // round(135.0) = 135.
                int width = (int)Math.Round(ClientSize.Width * value / 100.0);
                // A zero width is skipped because the gradient brush needs a non-empty rectangle;
                // Math.Max below guards the brush size too.
                if (width <= 0) return;
                using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, width), Height), Color.FromArgb(174, 145, 73), Color.FromArgb(232, 205, 135), 0.0f))
                    e.Graphics.FillRectangle(fill, 0, 0, width, Height);
            }
        }

        sealed partial class SettingsButton : Button
        {
            /// <summary>
            /// Pressed takes priority over hovered, and a disabled button keeps its plain BackColor
            /// whatever the mouse does.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Color backgroundColor = BackColor;
                if (Enabled && pressed) backgroundColor = Color.FromArgb(20, 67, 77);
                else if (Enabled && hovered) backgroundColor = Color.FromArgb(13, 42, 50);
                e.Graphics.Clear(backgroundColor);
                int imageWidth = Image == null ? 0 : Image.Width;
                // The 9-pixel gap applies only when there is both an image and visible text.
                int gap = Image == null || string.IsNullOrWhiteSpace(Text) ? 0 : 9;
                Size textSize = TextRenderer.MeasureText(e.Graphics, Text ?? "", Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int groupWidth = imageWidth + gap + textSize.Width;
                // Centres the image-plus-text group but never starts it left of Padding.Left; at
                // 200 px with a 120 px group, left is 40.
                int left = Math.Max(Padding.Left, (ClientSize.Width - groupWidth) / 2);
                if (Image != null)
                {
                    int imageY = (ClientSize.Height - Image.Height) / 2;
                    e.Graphics.DrawImageUnscaled(Image, left, imageY);
                    left += imageWidth + gap;
                }
                Color textColor = Enabled ? ForeColor : DisabledForeColor;
                // The text box runs from the current left to the right padding and is at least 1
                // px wide, so drawing never gets a negative width.
                var textBounds = new Rectangle(left, 0, Math.Max(1, ClientSize.Width - left - Padding.Right), ClientSize.Height);
                TextRenderer.DrawText(e.Graphics, Text ?? "", Font, textBounds, textColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The focus rectangle is inset 4 px on each side and shown only when keyboard cues
                // are active.
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, ClientSize.Width - 8, ClientSize.Height - 8), textColor, backgroundColor);
            }
        }

        /// <summary>
        /// Paints a diagonal dark gradient with a faint glow over it.
        /// </summary>
        sealed class AtmospherePanel : Panel
        {
            public AtmospherePanel()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(7, 22, 28);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                base.OnPaintBackground(e);
                using (var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(9, 29, 36), Color.FromArgb(5, 18, 24), 35.0f))
                    e.Graphics.FillRectangle(brush, ClientRectangle);
                using (var glow = new SolidBrush(Color.FromArgb(18, 34, 91, 99)))
                    e.Graphics.FillEllipse(glow, ClientRectangle.Width / 3, ClientRectangle.Height / 3, ClientRectangle.Width, ClientRectangle.Height);
            }
        }

        /// <summary>
        /// Draws a circular badge with a gold outline and a centred letter.
        /// </summary>
        sealed class LogoPanel : Panel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The 1 px offset and the size reduced by 3 keep the 1.5 px outline inside the
                // panel bounds.
                using (var fill = new SolidBrush(Color.FromArgb(13, 49, 59))) e.Graphics.FillEllipse(fill, 1, 1, Width - 3, Height - 3);
                using (var border = new Pen(Color.FromArgb(205, 171, 78), 1.5f)) e.Graphics.DrawEllipse(border, 1, 1, Width - 3, Height - 3);
                using (var font = new Font("Georgia", 11, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.FromArgb(225, 198, 125)))
                {
                    SizeF size = e.Graphics.MeasureString("D", font);
                    // Centres the measured letter, lifted 1 px to offset the font's line spacing.
                    e.Graphics.DrawString("D", font, brush, (Width - size.Width) / 2.0f, (Height - size.Height) / 2.0f - 1);
                }
            }
        }

    }

}
