// Stand-in for the Windows certificate picker: Mono's X509Certificate2UI.SelectFromCollection throws
// NotImplementedException. Compiled into the host only when not building on Windows.
// A small WinForms dialog: title, message, the certificates in a list, OK/Cancel (Enter/Escape).
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            using var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Drawing.Size(460, 260),
                MinimizeBox = false,
                MaximizeBox = false,
                TopMost = true,
            };
            var label = new Label { Text = message, Left = 10, Top = 10, Width = 440 };
            var list = new ListBox { Left = 10, Top = 35, Width = 440, Height = 180 };
            foreach (var cert in certificates)
                list.Items.Add(cert.GetNameInfo(X509NameType.SimpleName, false) + " (" + cert.SerialNumber + ", " + cert.NotAfter.ToString("dd/MM/yyyy") + ")");
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 290, Top = 225, Width = 75 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 375, Top = 225, Width = 75 };
            list.DoubleClick += (_, _) => form.DialogResult = DialogResult.OK;
            form.Controls.AddRange(new Control[] { label, list, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            var result = new X509Certificate2Collection();
            // selectionFlag is ignored, so at most one certificate comes back even for
            // MultiSelection, which on Windows lets the user pick several.
            if (form.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK && list.SelectedIndex >= 0)
                result.Add(certificates[list.SelectedIndex]);
            return result;
        }
    }
}
