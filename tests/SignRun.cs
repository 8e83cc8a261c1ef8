using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace SignApp.Tests
{
    /// <summary>
    /// One start of SignApp.exe from a copy of the built app folder, on an Xvfb of its own, with
    /// its own sa_config.xml and pen file. Pen points are given in window coordinates and written
    /// as the tablet coordinates that DrawingThread maps back onto them.
    /// </summary>
    public sealed class SignRun : IDisposable
    {
        private static readonly string AppDir = typeof(SignRun).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppDir").Value;

        private static readonly Regex MessageBoxShow = new Regex(@"ENTER: System\.Windows\.Forms\.MessageBox:Show \(string\)\(\[STRING:0x[0-9a-f]+:(.*)\]\)$");

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "signapp-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The shipped settings; null writes no file. The layout fields below are written into it.
        /// </summary>
        public XmlDocument Config = new XmlDocument();
        public int SignLeft = 480, SignTop = 450, SignWidth = 800, SignHeight = 350, ButtonHeight = 50;

        /// <summary>
        /// The Xvfb screens, the bounds of the one the pen maps onto, and the axes the pad reports
        /// (-1: Main's defaults).
        /// </summary>
        public string Screens = "-screen 0 1280x800x24";
        public Rectangle Screen = new Rectangle(0, 0, 1280, 800);
        public int AxisX = -1, AxisY = -1;

        /// <summary>
        /// A key pressed every two seconds from the third on, while no message box is up.
        /// </summary>
        public string Key;

        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        public readonly List<string> Messages = new List<string>();

        private readonly List<string> m_Pen = new List<string>();
        private Process m_Xvfb, m_App;

        public SignRun()
        {
            Directory.CreateDirectory(Dir);
            foreach (string file in Directory.GetFiles(AppDir))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            File.Delete(ImagePath);
            Config.Load(ConfigPath);
            // As the program that starts a signature sets it.
            Set("SignStatus", "1");
            Env["VIEW_SIGN_PEN"] = Path.Combine(Dir, "pen.txt");
            // The window is up before the pen comes down.
            Idle(200);
        }

        public string ConfigPath { get { return Path.Combine(Dir, "sa_config.xml"); } }
        public string ImagePath { get { return Path.Combine(Dir, "pen.png"); } }

        /// <summary>
        /// SignStatus as the file holds it after the run.
        /// </summary>
        public string Status
        {
            get
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(ConfigPath);
                XmlElement elem = (XmlElement)xml.SelectSingleNode("Config/SignStatus");
                return elem == null ? null : elem.GetAttribute("Value");
            }
        }

        /// <summary>
        /// Sets a node's Value; null removes the node.
        /// </summary>
        public void Set(string node, string value)
        {
            XmlElement elem = (XmlElement)Config.SelectSingleNode("Config/" + node);
            if (value == null)
            {
                elem.ParentNode.RemoveChild(elem);
            }
            else
            {
                elem.SetAttribute("Value", value);
            }
        }

        /// <summary>
        /// The middle of a bottom-row button: 0 close, 1 Clear, 2 Ok.
        /// </summary>
        public Point Button(int i)
        {
            return new Point(SignWidth / 3 * i + SignWidth / 6, SignHeight - ButtonHeight / 2);
        }

        public void Idle(int packets)
        {
            m_Pen.AddRange(Enumerable.Repeat("0 0 0", packets));
        }

        /// <summary>
        /// A straight stroke in steps of about 10 pixels, then the pen lifts.
        /// </summary>
        public void Stroke(Point from, Point to, int press = 1024)
        {
            int steps = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)) / 10;
            for (int i = 0; i <= steps; i++)
            {
                Pen(new Point(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps), press);
            }
            Idle(1);
        }

        public void Tap(Point at)
        {
            Pen(at, 1024);
            Idle(1);
        }

        private void Pen(Point at, int press)
        {
            int axisX = AxisX == -1 ? 43400 : AxisX, axisY = AxisY == -1 ? 27200 : AxisY;
            int x = at.X + SignLeft, y = at.Y + SignTop;
            int w = Screen.Width, h = Screen.Height;
            // Rounded up, so that DrawingThread's integer division gives x and y back.
            int tabletX = (w > h) ? Up(x * axisX, w) : Up(y * axisX, h);
            int tabletY = (w > h) ? Up(y * axisY, h) : Up((w - x) * axisY, w);
            m_Pen.Add(tabletX + " " + tabletY + " " + press);
        }

        private static int Up(int a, int b)
        {
            return (a + b - 1) / b;
        }

        /// <summary>
        /// Runs the app until it ends, answering each message box with Return. False when it was
        /// still running after the given time and had to be killed.
        /// </summary>
        public bool Run(int seconds = 40)
        {
            if (Config == null)
            {
                File.Delete(ConfigPath);
            }
            else
            {
                Set("SignLeft", SignLeft.ToString());
                Set("SignTop", SignTop.ToString());
                Set("SignWidth", SignWidth.ToString());
                Set("SignHeight", SignHeight.ToString());
                Set("ButtonHeight", ButtonHeight.ToString());
                Config.Save(ConfigPath);
            }
            File.WriteAllLines(Path.Combine(Dir, "pen.txt"),
                new[] { AxisX + " " + AxisY + " 2048" }.Concat(m_Pen));

            string display = StartXvfb();
            ProcessStartInfo psi = new ProcessStartInfo("mono", "--trace=M:System.Windows.Forms.MessageBox:Show SignApp.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["DISPLAY"] = display;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (KeyValuePair<string, string> kv in Env)
            {
                psi.EnvironmentVariables.Remove(kv.Key);
                if (kv.Value != null)
                {
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }

            m_App = new Process { StartInfo = psi };
            m_App.OutputDataReceived += (s, e) =>
            {
                Match m = MessageBoxShow.Match(e.Data ?? "");
                if (m.Success)
                {
                    lock (Messages) Messages.Add(m.Groups[1].Value);
                }
            };
            m_App.Start();
            m_App.BeginOutputReadLine();

            int answered = 0;
            DateTime end = DateTime.Now.AddSeconds(seconds), nextKey = DateTime.Now.AddSeconds(3);
            while (!m_App.WaitForExit(300))
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                int shown;
                lock (Messages) shown = Messages.Count;
                if (shown > answered)
                {
                    answered++;
                    Thread.Sleep(500);
                    Press(display, "key Return");
                }
                else if (Key != null && DateTime.Now > nextKey)
                {
                    // Over the window, which then has the keyboard.
                    Press(display, "mousemove " + (Screen.X + SignLeft + SignWidth / 2) + " " + (Screen.Y + SignTop + SignHeight / 2) + " key " + Key);
                    nextKey = DateTime.Now.AddSeconds(2);
                }
            }
            // Flushes the output read so far.
            m_App.WaitForExit();
            return true;
        }

        private static void Press(string display, string xdotool)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", xdotool) { UseShellExecute = false };
            psi.EnvironmentVariables["DISPLAY"] = display;
            Process.Start(psi).WaitForExit();
        }

        private string StartXvfb()
        {
            int n = 90;
            while (File.Exists("/tmp/.X" + n + "-lock") || File.Exists("/tmp/.X11-unix/X" + n))
            {
                n++;
            }
            m_Xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + n + " -nolisten tcp " + Screens) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++)
            {
                Thread.Sleep(100);
            }
            return ":" + n;
        }

        public void Dispose()
        {
            if (m_App != null && !m_App.HasExited)
            {
                m_App.Kill();
                m_App.WaitForExit();
            }
            if (m_Xvfb != null)
            {
                // Terminated, not killed, so that it removes its lock and socket.
                Process.Start("kill", m_Xvfb.Id.ToString()).WaitForExit();
                m_Xvfb.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
