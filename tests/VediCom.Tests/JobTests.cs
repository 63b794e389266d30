using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VediCom.Tests
{
    /// <summary>One test for each job of shared/JOBS.md, through MainForm on the stand-ins.</summary>
    public class JobTests
    {
        internal static List<PortStatus> Shown(MainForm form)
        {
            return StandIns.Get<List<PortStatus>>(StandIns.Get<PortListView>(form, "_list"), "_ports");
        }

        internal static string[] Holders(PortStatus port)
        {
            return port.Usages.Select(u => u.ProcessName + ":" + u.ProcessId).ToArray();
        }

        private static void Pause(MainForm form)
        {
            StandIns.Get<UiToggle>(form, "_autoToggle").Checked = false;
            // The worker ends the 1 s wait it is in, scans, then waits 30 s.
            StandIns.Until(() => false, 1300);
        }

        [Fact]
        public void Start_OpensTheWindowFittedToTheMonitorUnderTheCursor()
        {
            StandIns.OnlyMachine("cursor 1500 300", "monitor 0 0 1280 900 0 0 1280 860", "monitor 1280 0 2080 600 1280 0 2080 560");
            MainForm form = new MainForm();
            try
            {
                Assert.Equal("Vedi COM — Monitor porte seriali", form.Text);
                Assert.True(StandIns.Get<PortListView>(form, "_list").IsLoading);
                form.Show();
                // The 800x560 work area of the second monitor takes a 760x520 window, centred.
                Assert.Equal(new Rectangle(1300, 20, 760, 520), form.Bounds);
            }
            finally { StandIns.Close(form); }
        }

        [Fact]
        public void LivePortList_ShowsEachPortWithItsHoldersAndFollowsTheMachine()
        {
            StandIns.WithWindow(form =>
            {
                List<PortStatus> ports = Shown(form);
                Assert.Equal(new[] { "COM1", "COM3", "COM4", "COM5", "COM7", "COM10" }, ports.Select(p => p.Info.PortName));
                Assert.Equal(new[] { "arduino-ide:4120", "minicom:5312" }, Holders(ports[1]));
                Assert.Equal(new[] { "arduino-ide:4120" }, Holders(ports[2]));
                Assert.Equal(new[] { ":6840" }, Holders(ports[5]));
                Assert.False(ports[0].IsBusy || ports[3].IsBusy || ports[4].IsBusy);

                PortInfo com3 = ports[1].Info;
                Assert.Equal(new[] { "USB Serial Port (COM3)", "USB Serial Port", "FTDI", "FTSER2K", "Port_#0003.Hub_#0001", "0403:6001", "USB" },
                             new[] { com3.FriendlyName, com3.Description, com3.Manufacturer, com3.Service, com3.Location, com3.VidPid, com3.Transport });
                Assert.Equal(@"ftdibus\vid_0403+pid_6001+a50285bia\0000", com3.PnpId.ToLowerInvariant());
                Assert.Equal("Microsoft", ports[3].Info.Manufacturer);
                Assert.Equal(new[] { null, "USB", "USB", "Bluetooth", null, "Virtuale" }, ports.Select(p => p.Info.Transport));
                Assert.Equal(new[] { "COM7", @"\Device\Serial2", null }, new[] { ports[4].Info.PortName, ports[4].Info.DevicePath, ports[4].Info.FriendlyName });

                // minicom closes COM3 and opens COM5
                StandIns.OnlyMachine("process 5312 /usr/bin/minicom", @"handle 5312 0x3c File \Device\BthModem0");
                Assert.True(StandIns.NextScan(form, 3000));
                ports = Shown(form);
                Assert.Equal(new[] { "COM5" }, ports.Where(p => p.IsBusy).Select(p => p.Info.PortName));
                Assert.Equal(new[] { "minicom:5312" }, Holders(ports[3]));
            });
        }

        [Fact]
        public void HeaderAndFooter_ShowTheRoleAndTheScanErrorBesideThePorts()
        {
            StandIns.WithWindow(new[] { "handle-query-error C0000022" }, form =>
            {
                ScanSnapshot snapshot = StandIns.Latest(form);
                Assert.Contains("0xC0000022", snapshot.Error);
                Assert.Equal(6, Shown(form).Count);
                Assert.All(Shown(form), p => Assert.False(p.IsBusy));
                bool admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                Assert.Equal(admin, StandIns.Get<bool>(form, "_elevated"));
                Assert.Equal(!admin, StandIns.Get<UiButton>(form, "_elevateButton").Visible);
            });
        }

        [Fact]
        public void AutoRefresh_OffPausesAndOnRescansAtOnce()
        {
            StandIns.WithWindow(form =>
            {
                Pause(form);
                Assert.False(StandIns.Get<System.Windows.Forms.Timer>(form, "_headerTimer").Enabled);
                Assert.False(StandIns.NextScan(form, 1500));
                StandIns.Get<UiToggle>(form, "_autoToggle").Checked = true;
                Assert.True(StandIns.NextScan(form, 700));
                Assert.True(StandIns.Get<System.Windows.Forms.Timer>(form, "_headerTimer").Enabled);
            });
        }

        [Fact]
        public void BusyFilter_ShowsOnlyBusyPorts()
        {
            StandIns.WithWindow(form =>
            {
                StandIns.Get<UiToggle>(form, "_busyToggle").Checked = true;
                Assert.Equal(new[] { "COM3", "COM4", "COM10" }, Shown(form).Select(p => p.Info.PortName));

                StandIns.OnlyMachine();
                Assert.True(StandIns.NextScan(form, 3000));
                Assert.Empty(Shown(form));
                Assert.Equal("Nessuna porta occupata", StandIns.Get<string>(StandIns.Get<PortListView>(form, "_list"), "_emptyTitle"));
            });
        }

        [Fact]
        public void ManualRefresh_ButtonAndF5RescanAtOnce()
        {
            StandIns.WithWindow(form =>
            {
                Pause(form);
                StandIns.Call(StandIns.Get<UiButton>(form, "_refreshButton"), "OnClick", EventArgs.Empty);
                Assert.True(StandIns.NextScan(form, 700));
                StandIns.Call(form, "OnKeyDown", new KeyEventArgs(Keys.F5));
                Assert.True(StandIns.NextScan(form, 700));
            });
        }

        [Fact]
        public void CardDetails_HoverShowsThemAndClickCopiesThem()
        {
            StandIns.WithWindow(form =>
            {
                PortListView list = StandIns.Get<PortListView>(form, "_list");
                RectangleF card = (RectangleF)StandIns.Call(list, "CardRect", 1);
                int x = (int)card.X + 40, y = (int)card.Y + 40;
                StandIns.Call(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
                string tip = StandIns.Get<ToolTip>(list, "_tooltip").GetToolTip(list);
                Assert.StartsWith("Porta COM3 - OCCUPATA", tip);
                Assert.Contains("Processo: minicom (PID 5312)", tip);

                StandIns.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                Assert.Equal("Dettagli di COM3 copiati", StandIns.Get<string>(list, "_toast"));
                Assert.Equal(CardRenderer.BuildClipboardText(Shown(form)[1]), Clipboard.GetText());
            });
        }

        [Fact]
        public void Scrolling_WheelKeysAndThumb()
        {
            StandIns.WithWindow(form =>
            {
                PortListView list = StandIns.Get<PortListView>(form, "_list");
                Func<float> scroll = () => StandIns.Get<float>(list, "_scroll");
                float max = (float)typeof(PortListView).GetProperty("MaxScroll", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
                Assert.True(max > 0f);

                StandIns.Call(list, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 50, 50, -120));
                Assert.Equal(Theme.Pxf(72f), scroll());
                StandIns.Call(list, "ProcessDialogKey", Keys.Up);
                Assert.Equal(Theme.Pxf(24f), scroll());
                StandIns.Call(list, "ProcessDialogKey", Keys.End);
                Assert.Equal(max, scroll());
                StandIns.Call(list, "ProcessDialogKey", Keys.Prior);
                Assert.Equal(Math.Max(0f, max - list.ClientSize.Height * 0.85f), scroll());
                StandIns.Call(list, "ProcessDialogKey", Keys.Home);
                Assert.Equal(0f, scroll());
                StandIns.Call(list, "ProcessDialogKey", Keys.Next);
                StandIns.Call(list, "ProcessDialogKey", Keys.Down);
                Assert.Equal(Math.Min(max, list.ClientSize.Height * 0.85f + Theme.Pxf(48f)), scroll());

                // The thumb dragged from the top to the bottom of the track.
                StandIns.Call(list, "ProcessDialogKey", Keys.Home);
                int x = list.ClientSize.Width - 6;
                StandIns.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0));
                StandIns.Call(list, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, list.ClientSize.Height, 0));
                Assert.Equal(max, scroll());
            });
        }

        [Fact]
        public void RelaunchAsAdministrator_ClosesOnlyWhenTheLaunchSucceeds()
        {
            StandIns.Machine("elevation refused");
            MainForm form = StandIns.Open();
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Pause(form);
                StandIns.Call(form, "ApplySnapshot", new ScanSnapshot { Elevated = false });
                UiButton elevate = StandIns.Get<UiButton>(form, "_elevateButton");
                Assert.True(elevate.Visible);
                StandIns.Call(elevate, "OnClick", EventArgs.Empty);
                Assert.False(form.IsDisposed);

                // Accepted: the stand-in starts the program with mono, here a mono that only exits.
                StandIns.Machine();
                string bin = Path.Combine(StandIns.WorkDir, "bin");
                Directory.CreateDirectory(bin);
                File.WriteAllText(Path.Combine(bin, "mono"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started\"\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "mono")).WaitForExit();
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                StandIns.Call(elevate, "OnClick", EventArgs.Empty);
                Assert.True(form.IsDisposed);
                Assert.True(StandIns.Until(() => File.Exists(Path.Combine(bin, "started"))));
                Assert.Contains(Application.ExecutablePath, File.ReadAllText(Path.Combine(bin, "started")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                StandIns.Close(form);
            }
        }

        [Fact]
        public void Close_EscStopsTheWorkerAndClearsTheCaches()
        {
            StandIns.Machine();
            MainForm form = StandIns.Open();
            PortScanner scanner = StandIns.Get<PortScanner>(form, "_scanner");
            Thread worker = StandIns.Get<Thread>(form, "_worker");
            Assert.NotNull(StandIns.Get<string>(scanner, "_portSetKey"));

            StandIns.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.True(form.IsDisposed);
            Assert.False(worker.IsAlive);
            Assert.Null(StandIns.Get<string>(scanner, "_portSetKey"));
        }

        [Fact]
        public void Diagnostics_EachScanAppendsALine()
        {
            StandIns.Machine();
            string log = Path.Combine(Path.GetTempPath(), "vedicom_debug.log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            Environment.SetEnvironmentVariable("VEDICOM_DEBUG", "1");
            MainForm form = StandIns.Open();
            try
            {
                Assert.True(StandIns.NextScan(form, 3000));
                string added = File.ReadAllText(log).Substring((int)before);
                string[] lines = added.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.True(lines.Length >= 2);
                Assert.Contains(" porte=6 ", lines[0]);
                Assert.Contains(" | COM3=arduino-ide:4120,minicom:5312 | COM4=arduino-ide:4120 | COM10=:6840", lines[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VEDICOM_DEBUG", null);
                StandIns.Close(form);
            }
        }
    }
}
