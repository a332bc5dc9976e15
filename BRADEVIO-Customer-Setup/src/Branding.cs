/*
 * Loads the embedded logo image and window icon once, when the class is first used, and builds the
 * branded header and footer controls that forms place in their layouts. SetIcon hands every caller
 * the same icon instance, and Header reuses the same logo image in every header it builds.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AlnoLix
{
internal static class Branding
{
    internal const string Credit = "Developed by LORRATRO FAMILY GROUP LLC";
    /// <summary>
    /// Static fields initialize in declaration order when Branding is first touched, so a failure
    /// in LoadMark or LoadIcon surfaces as a TypeInitializationException on that first use.
    /// </summary>
    private static readonly Image Mark = LoadMark();
    private static readonly Icon AppIcon = LoadIcon();
    private static Image LoadMark()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlnoLix.Brand.Mark.png"))
        using (Image image = Image.FromStream(stream)) return new Bitmap(image);
    }
    private static Icon LoadIcon()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlnoLix.Brand.Icon.ico"))
        using (Icon icon = new Icon(stream)) return (Icon)icon.Clone();
    }
    internal static void SetIcon(Form form) { form.Icon = AppIcon; }
    internal static Control Header(string caption, int width = 540)
    {
        Panel header = new Panel { Width = width, Height = 64, Margin = new Padding(0, 0, 0, 10) };
        PictureBox pic = new PictureBox { Image = Mark, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 52, TabStop = false, AccessibleName = "AlnoLix logo" };
        Panel text = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0) };
        // Later-added controls are docked first, so the Top title label added next takes its 34
        // pixels and this Fill caption gets the rest.
        text.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 11F) });
        text.Controls.Add(new Label { Text = "ALNOLIX", Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 20F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        // Adding pic last makes it dock first, taking 52 pixels on the left before the text panel
        // fills the remaining width.
        header.Controls.Add(text); header.Controls.Add(pic);
        return header;
    }
    internal static Control Footer()
    {
        // With a height of 62 and 6 pixels of padding above and below, each 50% row gets about 25
        // pixels.
        TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, Height = 62, ColumnCount = 1, RowCount = 2, Padding = new Padding(24, 6, 24, 6), Margin = Padding.Empty };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); footer.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        footer.Controls.Add(new Label { Text = Credit, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9F), Margin = Padding.Empty }, 0, 0);
        LinkLabel link = new LinkLabel { Text = "company.example", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, LinkColor = Color.FromArgb(18,105,80), ActiveLinkColor = Color.FromArgb(10,75,55), Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = Padding.Empty, AccessibleDescription = "Open https://company.example in your browser" };
        // If the browser cannot be started, a message box shows the address instead.
        link.LinkClicked += delegate { try { Process.Start(new ProcessStartInfo("https://company.example") { UseShellExecute = true }); } catch { MessageBox.Show("Open https://company.example in your browser.", "AlnoLix"); } };
        footer.Controls.Add(link, 0, 1);
        return footer;
    }
}
}
