using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LanviLia
{
    public static class Program
    {
        /// <summary>The assembly's version, as About shows it.</summary>
        public static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        [STAThread]
        public static void Main(string[] args)
        {
            Options options = Options.Parse(args);
            if (options.Lang != null) L.Use(options.Lang); else L.UseSystem();
            WebPanel.TestLogin = options.Login;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (AppServices services = new AppServices(options))
            {
                services.Start();
                Application.Run(new MainForm(services, options));
            }
        }

        /// <summary>Hands the address to the system's browser. A browser that cannot be started is
        /// ignored, as SwitchLanguage ignores a failed start.</summary>
        public static void OpenInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    /// <summary>The command line. The simulation options point the program at stand-in devices;
    /// the rest script a run for tests and screenshots.</summary>
    public sealed class Options
    {
        public string Lang;
        public bool Sim;
        public int[] SimHidPorts = new int[0];
        public List<string> SimConsole = new List<string>();
        public List<string> Open = new List<string>();
        public string IpDialogFor;
        public string IpSet;
        public string Shot;
        public int ShotDelayMs = 4000;
        public List<string> Auto = new List<string>();
        public string Login;

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Every option but --sim takes the next word as its value; a value missing at the
                // end reads as "".
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--sim": o.Sim = true; continue;
                    case "--lang": o.Lang = value; break;
                    case "--sim-hid":
                        o.SimHidPorts = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                        break;
                    case "--sim-console": o.SimConsole.Add(value); break;
                    case "--open": o.Open.Add(value); break;
                    case "--ip-dialog": o.IpDialogFor = value; break;
                    case "--ip-set": o.IpSet = value; break;
                    case "--shot": o.Shot = value; break;
                    case "--shot-delay": o.ShotDelayMs = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--auto": o.Auto.Add(value); break;
                    case "--login": o.Login = value; break;
                    default: continue;
                }
                i++;
            }
            return o;
        }
    }
}
