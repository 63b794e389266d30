using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VediCom.Tests
{
    /// <summary>
    /// Points the program at the stand-ins of stubs/: a copy of the stand-in registry (tests may
    /// change it) and a machine state file, stubs/machine.txt or one a test writes.
    /// </summary>
    internal static class StandIns
    {
        private static readonly string Stubs;
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "vedicom-tests-" + Process.GetCurrentProcess().Id);

        static StandIns()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "registry"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            Stubs = Path.Combine(dir, "stubs");
            string registry = Path.Combine(WorkDir, "registry");
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "registry"), "values.xml", SearchOption.AllDirectories))
            {
                string copy = registry + file.Substring(Path.Combine(Stubs, "registry").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>The stand-in machine of stubs/machine.txt, or the state given, with these lines added.</summary>
        public static void Machine(params string[] lines)
        {
            OnlyMachine(File.ReadAllLines(Path.Combine(Stubs, "machine.txt")).Concat(lines).ToArray());
        }

        /// <summary>A machine state of just these lines.</summary>
        public static void OnlyMachine(params string[] lines)
        {
            string path = Path.Combine(WorkDir, "machine.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("VEDICOM_MACHINE", path);
        }

        public static bool Until(Func<bool> done, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static T Get<T>(object target, string field)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null) return (T)info.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static object Call(object target, string method, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                if (info != null) return info.Invoke(target, args);
            }
            throw new MissingMethodException(target.GetType().Name, method);
        }

        /// <summary>Opens the main window as Program does and waits for its first scan.</summary>
        public static MainForm Open()
        {
            MainForm form = new MainForm();
            form.Show();
            Assert.True(Until(() => Latest(form) != null), "no scan reached the window");
            return form;
        }

        public static ScanSnapshot Latest(MainForm form) { return Get<ScanSnapshot>(form, "_latest"); }

        /// <summary>Waits for a snapshot newer than the one shown now; false when none comes in time.</summary>
        public static bool NextScan(MainForm form, int milliseconds)
        {
            ScanSnapshot shown = Latest(form);
            return Until(() => Latest(form) != shown, milliseconds);
        }

        /// <summary>Opens the window on stubs/machine.txt with these lines added, runs the test, closes it.</summary>
        public static void WithWindow(Action<MainForm> test) { WithWindow(new string[0], test); }

        public static void WithWindow(string[] lines, Action<MainForm> test)
        {
            Machine(lines);
            MainForm form = Open();
            try { test(form); }
            finally { Close(form); }
        }

        public static void Close(MainForm form)
        {
            if (!form.IsDisposed) form.Close();
            form.Dispose();
        }
    }
}
