using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanviLia.Core;

namespace LanviLia.Tests
{
    /// <summary>Runs LanviLia against the device stand-in inside the lab: as its own process, or
    /// in this one on a window thread, joined as Program.Main joins it.</summary>
    internal static class Lab
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Runs LanviLia.exe until it closes itself (--shot ends a run).</summary>
        public static void Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(Folder, "LanviLia.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false };
            using (Process p = Process.Start(start))
            {
                if (p.WaitForExit(90000)) return;
                p.Kill();
                throw new TimeoutException("LanviLia did not close");
            }
        }

        private static readonly Control ui = StartUi();

        private static Control StartUi()
        {
            Control invoker = null;
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                Thread thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    invoker = new Control();
                    invoker.CreateControl();
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return invoker;
        }

        /// <summary>Runs body on the window thread and waits for it.</summary>
        public static T OnUi<T>(Func<Task<T>> body, int timeoutMs = 90000)
        {
            Task<T> task = (Task<T>)ui.Invoke(body);
            if (!task.Wait(timeoutMs)) throw new TimeoutException("the window side did not finish");
            return task.Result;
        }

        /// <summary>The program with these options, its window shown, while body runs.</summary>
        public static T WithProgram<T>(string[] args, Func<MainForm, AppServices, Task<T>> body)
        {
            return OnUi(async () =>
            {
                Options options = Options.Parse(args);
                L.Use(options.Lang ?? "en");
                WebPanel.TestLogin = options.Login;
                using (AppServices services = new AppServices(options))
                using (MainForm form = new MainForm(services, options))
                {
                    services.Start();
                    form.Show();
                    try { return await body(form, services); }
                    finally
                    {
                        foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) other.Dispose();
                        form.Close();
                    }
                }
            });
        }

        public static async Task Until(Func<bool> done, int timeoutMs = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("waited in vain");
                await Task.Delay(100);
            }
        }

        /// <summary>A private field of the program's windows, as a user would see it.</summary>
        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>All texts shown under a control, for checks on what a page says.</summary>
        public static string Texts(Control c)
        {
            return c.Text + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(Texts));
        }
    }
}
