using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EvvoFen.Host;

/// <summary>
/// Form chính: logo ký số BRARIRA-Sign + chữ ký phiên bản.
/// Đóng cửa sổ = ẩn xuống khay hệ thống (host vẫn chạy nền).
/// Thoát hẳn qua menu khay chuột phải > Thoát.
/// </summary>
public sealed class MainForm : Form
{
    private const string Title = "Công cụ ký số BRARIRA-Sign";

    private readonly NotifyIcon _tray;
    /// <summary>
    /// Only the tray Exit item sets this, so OnFormClosing lets that close go through instead of
    /// hiding the window.
    /// </summary>
    private bool _exiting;

    public MainForm()
    {
        var icon = LoadIcon("Logo_KV.ico");
        var image = LoadImage("main_kv.png");

        Text = Title;
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The window is sized to the embedded image. If that resource is missing, the constructor
        // throws.
        ClientSize = image.Size;

        var version = GetAppVersion();
        var pb = new PictureBox
        {
            Dock = DockStyle.Fill,
            Image = image,
            SizeMode = PictureBoxSizeMode.CenterImage,
        };
        // Chữ ký phiên bản: góc dưới phải, chữ xám, vẽ chồng lên ảnh
        pb.Paint += (_, e) =>
        {
            var text = "Phiên bản " + version;
            // The font and brush are created and disposed on every paint.
            using var font = new Font("Segoe UI", 8.25f);
            using var brush = new SolidBrush(Color.FromArgb(130, 130, 130));
            var size = e.Graphics.MeasureString(text, font);
            // Bottom-right, with a 10px right margin and a 6px bottom margin, measured on each
            // paint from the current client size.
            var x = pb.ClientSize.Width - size.Width - 10;
            var y = pb.ClientSize.Height - size.Height - 6;
            e.Graphics.DrawString(text, font, brush, x, y);
        };
        Controls.Add(pb);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Mở chương trình", null, (_, _) => ShowWindow());
        menu.Items.Add("Thoát", null, (_, _) => ExitApp());

        // The tray icon is visible only while the window is hidden. ShowWindow and HideToTray
        // toggle it in opposite directions.
        _tray = new NotifyIcon
        {
            Text = Title,
            Icon = icon,
            ContextMenuStrip = menu,
            Visible = false,
        };
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    private void ShowWindow()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _tray.Visible = false;
    }

    private void HideToTray()
    {
        Hide();
        _tray.Visible = true;
    }

    private void ExitApp()
    {
        _exiting = true;
        // Hidden before exit so the icon is removed from the notification area.
        _tray.Visible = false;
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bấm X = ẩn xuống khay (host vẫn sống). Thoát hẳn qua menu khay.
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            // Only a user close becomes a hide. Shutdown, Task Manager and Application.Exit closes
            // go through.
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _tray.Dispose();
        base.Dispose(disposing);
    }

    // Version: ưu tiên version Velopack đã cài; ngoài bản cài thì fallback
    // AssemblyInformationalVersion "{version}+{sha}" hoặc Assembly.Version.
    private static string GetAppVersion()
    {
        var velopack = UpdateService.GetInstalledVersion();
        if (!string.IsNullOrWhiteSpace(velopack)) return velopack;
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    }

    private static Icon LoadIcon(string logicalName)
    {
        using var stream = OpenResource(logicalName);
        return new Icon(stream);
    }

    private static Image LoadImage(string logicalName)
    {
        using var stream = OpenResource(logicalName);
        var ms = new MemoryStream();  // stream phải còn sống suốt vòng đời Image
        stream.CopyTo(ms);
        ms.Position = 0;
        return Image.FromStream(ms);
    }

    private static Stream OpenResource(string logicalName)
    {
        // The logical name must match the embedded resource name exactly. A miss throws.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName)
            ?? throw new InvalidOperationException("Không tìm thấy embedded resource: " + logicalName);
    }
}
