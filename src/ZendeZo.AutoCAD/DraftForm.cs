/*
 * Collects the inputs for one AI drafting request in a modal dialog: an optional image path with a
 * preview, a free-text description, and a metres-or-feet choice. The caller reads Brief, ImagePath
 * and Units after the dialog closes. Draw plan closes the dialog with OK only when at least one
 * input is given and any picked image is at most 15 MB. Otherwise its click handler resets
 * DialogResult to None, so the dialog stays open. The preview holds a loaded Image that is
 * disposed when it is replaced or cleared, or when the form is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZendeZo.Core;

namespace ZendeZo.AutoCAD
{
    /// <summary>The ZendeZo AI-drafter entry form: an optional image or plan, the description, and the units.</summary>
    public class DraftForm : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.TextBox brief;
        private readonly System.Windows.Forms.TextBox image;
        private readonly System.Windows.Forms.ComboBox units;
        private readonly System.Windows.Forms.PictureBox preview;
        /// <summary>
        /// Whitespace is trimmed, so a description of only spaces counts as empty in the Draw plan
        /// check.
        /// </summary>
        public string Brief => brief.Text.Trim();
        /// <summary>
        /// The read-only box is set only by Browse and Clear, so an empty box means no image and
        /// yields null rather than "".
        /// </summary>
        public string ImagePath => string.IsNullOrEmpty(image.Text) ? null : image.Text;
        /// <summary>
        /// Only the second item maps to "ft"; any other index, including the first item, gives "m".
        /// </summary>
        public string Units => units.SelectedIndex == 1 ? "ft" : "m";

        /// <summary>
        /// defaultUnits picks the first selection: "ft" selects Feet and inches, and any other
        /// value, null included, selects Metres.
        /// </summary>
        public DraftForm(string defaultUnits)
        {
            this.Text = "ZendeZo: AI drafter";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(520, 520);
            Font = new System.Drawing.Font("Segoe UI", 9f);
            Padding = new System.Windows.Forms.Padding(14);

            var lede = new System.Windows.Forms.Label
            {
                Text = "Turn a sketch, a photo of a plan or a short description into a layered, dimensioned CAD floor plan. "
                     + "It is inserted here as a block with its layers. A drawing takes 1 to 4 minutes and uses ZendeZo credits.",
                Dock = System.Windows.Forms.DockStyle.Top, Height = 52,
            };
            var pickLabel = new System.Windows.Forms.Label
            {
                Text = "Sketch, photo or plan image (optional):", Dock = System.Windows.Forms.DockStyle.Top, Height = 22,
                Padding = new System.Windows.Forms.Padding(0, 6, 0, 0),
            };
            // Read-only, so the path comes from the file dialog rather than from typing.
            image = new System.Windows.Forms.TextBox { ReadOnly = true, Dock = System.Windows.Forms.DockStyle.Fill };
            var browse = new System.Windows.Forms.Button { Text = "Browse...", Dock = System.Windows.Forms.DockStyle.Right, Width = 90 };
            var clear = new System.Windows.Forms.Button { Text = "Clear", Dock = System.Windows.Forms.DockStyle.Right, Width = 60 };
            var pickRow = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 28 };
            // Docked controls are laid out from the last added to the first, so Browse takes the
            // far right, Clear sits left of it, and the fill-docked path box takes the remaining
            // width.
            pickRow.Controls.Add(image); pickRow.Controls.Add(clear); pickRow.Controls.Add(browse);
            preview = new System.Windows.Forms.PictureBox
            {
                Height = 150, Dock = System.Windows.Forms.DockStyle.Top, SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            };
            var briefLabel = new System.Windows.Forms.Label
            {
                Text = "Describe the building or what to draw (sizes, rooms, wall thickness):",
                Dock = System.Windows.Forms.DockStyle.Top, Height = 24, Padding = new System.Windows.Forms.Padding(0, 8, 0, 0),
            };
            brief = new System.Windows.Forms.TextBox
            {
                Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Height = 110, Dock = System.Windows.Forms.DockStyle.Top,
            };
            var unitsRow = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 34, Padding = new System.Windows.Forms.Padding(0, 6, 0, 0) };
            units = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 160 };
            units.Items.AddRange(new object[] { "Metres", "Feet and inches" });
            units.SelectedIndex = defaultUnits == "ft" ? 1 : 0;
            unitsRow.Controls.Add(new System.Windows.Forms.Label { Text = "Units:", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 4, 0, 0) });
            unitsRow.Controls.Add(units);
            var account = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Top, Height = 22, ForeColor = System.Drawing.Color.DimGray,
                Text = Commands.Client.SignedIn ? "Signed in as " + Commands.Client.Email : "You will be asked to sign in in your browser.",
            };
            var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 40 };
            // The button's DialogResult makes a click close the dialog with OK unless the click
            // handler below resets it to None.
            var draw = new System.Windows.Forms.Button { Text = "Draw plan", Width = 110, Height = 30, DialogResult = System.Windows.Forms.DialogResult.OK };
            var cancel = new System.Windows.Forms.Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            var webLink = new System.Windows.Forms.LinkLabel { Text = "Open ZendeZo in the browser", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 8, 40, 0) };
            buttons.Controls.Add(draw); buttons.Controls.Add(cancel); buttons.Controls.Add(webLink);
            // With no accept button, pressing Enter does not trigger Draw plan.
            this.AcceptButton = null;
            this.CancelButton = cancel;

            browse.Click += (s, e) =>
            {
                using var f = new System.Windows.Forms.OpenFileDialog
                {
                    Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.heic;*.bmp|All files|*.*",
                    Title = "Pick a sketch, photo or plan image",
                };
                if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    image.Text = f.FileName;
                    // The old preview image is disposed before it is replaced; if the file cannot
                    // be loaded as an image, the preview is left empty while the path stays
                    // selected.
                    try { preview.Image?.Dispose(); preview.Image = System.Drawing.Image.FromFile(f.FileName); }
                    catch { preview.Image = null; }
                }
            };
            // Emptying the text makes ImagePath return null again, and the preview image is
            // released.
            clear.Click += (s, e) => { image.Text = ""; preview.Image?.Dispose(); preview.Image = null; };
            // The PictureBox does not dispose its image, so the form releases the picked file with itself.
            Disposed += (s, e) => preview.Image?.Dispose();
            webLink.LinkClicked += (s, e) =>
            {
                // Blocks the UI thread until the base address is resolved, then opens it; any
                // failure is swallowed, so the link then does nothing.
                try { ZendeZo.Core.ZendeZoClient.OpenUrl(Commands.Client.ResolveBaseAsync().GetAwaiter().GetResult()); }
                catch { }
            };
            draw.Click += (s, e) =>
            {
                // Example: a brief of "   " trims to length 0, so with no image picked the message
                // shows and the dialog stays open.
                if (Brief.Length == 0 && ImagePath == null)
                {
                    System.Windows.Forms.MessageBox.Show(this, "Pick an image or describe the building.", "ZendeZo",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    // Resetting DialogResult to None cancels the close that the button's OK result
                    // would otherwise cause.
                    this.DialogResult = System.Windows.Forms.DialogResult.None;
                    return;
                }
                // 15L * 1024 * 1024 is 15,728,640 bytes; the long literal keeps the product in
                // 64-bit arithmetic.
                if (ImagePath != null && new System.IO.FileInfo(ImagePath).Length > 15L * 1024 * 1024)
                {
                    System.Windows.Forms.MessageBox.Show(this, "The image is larger than 15 MB. Please pick a smaller one.", "ZendeZo",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    this.DialogResult = System.Windows.Forms.DialogResult.None;
                }
            };

            // Docking runs from the last added control to the first: buttons take the bottom edge,
            // then lede, pickLabel, pickRow, preview, briefLabel, brief, unitsRow and account
            // stack downward from the top.
            Controls.Add(account);
            Controls.Add(unitsRow);
            Controls.Add(brief);
            Controls.Add(briefLabel);
            Controls.Add(preview);
            Controls.Add(pickRow);
            Controls.Add(pickLabel);
            Controls.Add(lede);
            Controls.Add(buttons);
        }
    }
}
