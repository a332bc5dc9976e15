using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

class ModuleLauncher
{
    [STAThread]
    static void Main()
    {
        try
        {
            string name      = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            // The executable's own file name picks the mode: a file named exactly
            // BRADEVIO-Customer gets "--customer", and any other name, including a renamed copy,
            // gets "--technician".
            string modeArg   = name == "BRADEVIO-Customer" ? "--customer" : "--technician";
            // The host is expected next to this launcher, not in the current directory.
            string hostPath  = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRADEVIO-USB-Connect.exe");
            Process.Start(new ProcessStartInfo(hostPath, modeArg)
            {
                UseShellExecute  = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
        }
        catch
        {
            // Any failure to start the host, such as the file not being present, ends here; the
            // launcher then exits without retrying.
            MessageBox.Show("Extract the complete BRADEVIO package before opening this module.",
                            "BRADEVIO Connect");
        }
    }
}
