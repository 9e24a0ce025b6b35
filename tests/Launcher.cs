/*
 * Shared test helpers. They point the form at a loopback update server through LAUNCHER_BASE_URL
 * and open Form1 against a chosen config folder. While messages are pumped, they close modal
 * dialogs and record their captions. They start the Python update server script and poll
 * conditions for up to 30 seconds. Reflection lets tests read the form's private fields and call
 * its non-public methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelriRia.Tests
{
    // Opens Form1 as Program does and reaches its private members; every test's update-server
    // stand-in listens on the one loopback port that LAUNCHER_BASE_URL names.
    static class Launcher
    {
        /// <summary>
        /// The port is picked once per test run. The probe listener is freed at once, so the server
        /// script can bind the same port later.
        /// </summary>
        public static readonly int Port = FreePort();
        /// <summary>
        /// Four levels above the test output directory is taken as the repository root, where the
        /// stubs folder lives.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        static Launcher()
        {
            // Setting this in the static constructor means it is in place before Open, or any
            // other member of this class, creates a Form1.
            Environment.SetEnvironmentVariable("LAUNCHER_BASE_URL", "http://127.0.0.1:" + Port + "/");
        }

        // Captions of the MessageBoxes that the open form showed; each is closed at once, so no test waits on one.
        public static readonly List<string> Dialogs = new List<string>();

        /// <summary>
        /// Each call sets XDG_CONFIG_HOME, and the form keeps its client folders under that path.
        /// Tests pass a fresh TempDir so nothing is installed yet.
        /// </summary>
        public static Form1 Open(string configHome)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            Form1 form = new Form1();
            // A Windows Forms timer ticks only while messages are pumped, which WaitFor and
            // DoEvents do. Every 100 ms it records and closes any modal form.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 };
            timer.Tick += (s, e) => {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { Dialogs.Add(dialog.Text); dialog.Close(); }
            };
            // Disposing the form also disposes the timer, so dialogs stop being closed once the
            // form is gone.
            form.Disposed += (s, e) => timer.Dispose();
            // Cleared before Show, so Dialogs holds only the captions from this form.
            Dialogs.Clear();
            timer.Start();
            form.Show();
            // One pass of the message loop lets the form finish showing before the test inspects
            // it.
            Application.DoEvents();
            return form;
        }

        public static string TempDir()
        {
            // The GUID in "N" format is 32 hex digits without dashes, so every call gives a new,
            // empty folder.
            string dir = Path.Combine(Path.GetTempPath(), "welriria-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process StartUpdateServer(string folder)
        {
            // Runs the Python update server on the shared Port, serving folder. UseShellExecute
            // must be false to redirect output.
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, "stubs", "update-server", "update_server.py") + "\" " + Port + " \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line. That is the cue that it is ready
            // before the form requests files.
            server.StandardOutput.ReadLine();
            return server;
        }

        public static void PickAndWait(Form1 form, string card)
        {
            // A card is picked through its protected OnClick. Play becomes enabled when that
            // card's check ends, whether the update succeeded or logged a warning.
            Call(Field<Panel>(form, card), "OnClick", EventArgs.Empty);
            WaitFor(() => Field<Button>(form, "btnPlay").Enabled);
        }

        public static string WaitForLine(string path)
        {
            // Waiting for a trailing newline avoids reading a line that is still being written.
            // Trim then drops that newline.
            WaitFor(() => File.Exists(path) && File.ReadAllText(path).EndsWith(Environment.NewLine));
            return File.ReadAllText(path).Trim();
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Each pass pumps messages, so the form's update work and the dialog timer run on this
            // thread. After 30 seconds the assertion fails the test.
            while (!condition())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 30, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Field<T>(object target, string name)
        {
            // Searches public and non-public instance fields of the runtime type. An unknown name
            // makes GetField return null, and the call then throws.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Passing a Type calls a static method on it, as with typeof(Form1). Otherwise an
            // instance method on the object's runtime type is called. Only non-public methods are
            // searched.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target is Type ? null : target, args);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port, which is read and then
            // released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
