using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace VediCom.Tests
{
    /// <summary>The rules of PortScanner.Scan, on the stand-ins.</summary>
    public class PortScannerTests
    {
        private const string SerialComm = @"HARDWARE\DEVICEMAP\SERIALCOMM";

        private static PortStatus Port(ScanSnapshot snapshot, string name)
        {
            return snapshot.Ports.Single(p => p.Info.PortName == name);
        }

        [Fact]
        public void LegacyTableGivesTheSameHoldersWhenTheExtendedClassIsRefused()
        {
            StandIns.Machine();
            ScanSnapshot extended = new PortScanner().Scan();
            StandIns.Machine("extended-table refused");
            ScanSnapshot legacy = new PortScanner().Scan();

            Assert.False(extended.LegacyHandleTable);
            Assert.True(legacy.LegacyHandleTable);
            Assert.Null(legacy.Error);
            Assert.Equal(11, extended.HandlesScanned);
            Assert.Equal(11, legacy.HandlesScanned);
            foreach (string name in new[] { "COM3", "COM4", "COM10" })
                Assert.Equal(JobTests.Holders(Port(extended, name)), JobTests.Holders(Port(legacy, name)));
        }

        [Fact]
        public void TableLargerThanTheFirstBufferIsReadWhole()
        {
            // 7000 entries of 40 bytes do not fit the first 256 KiB buffer.
            StandIns.OnlyMachine(Enumerable.Range(1, 7000).Select(i => "handle 9 " + i * 4 + " Event")
                .Concat(new[] { "process 77 /usr/bin/screen", @"handle 77 0x10 File \Device\Serial0" }).ToArray());
            ScanSnapshot snapshot = new PortScanner().Scan();
            Assert.Null(snapshot.Error);
            Assert.Equal(7001, snapshot.HandlesScanned);
            Assert.Equal(new[] { "screen:77" }, JobTests.Holders(Port(snapshot, "COM1")));
        }

        [Fact]
        public void ProcessDetailsComeFromTheImageAndFollowAReusedPid()
        {
            string image = typeof(MainForm).Assembly.Location;
            int self = Process.GetCurrentProcess().Id;
            StandIns.OnlyMachine("process " + self + " " + image, "handle " + self + @" 0x10 File \Device\Serial0");
            PortScanner scanner = new PortScanner();
            PortUsage usage = Port(scanner.Scan(), "COM1").Usages.Single();
            Assert.Equal(new[] { "VediCom", image, "VediCom" }, new[] { usage.ProcessName, usage.ProcessPath, usage.ProcessDescription });
            Assert.True(usage.SameAsUs);

            StandIns.OnlyMachine("process " + self + " /usr/bin/picocom", "handle " + self + @" 0x10 File \Device\Serial0");
            usage = Port(scanner.Scan(), "COM1").Usages.Single();
            Assert.Equal(new[] { "picocom", "/usr/bin/picocom", null }, new[] { usage.ProcessName, usage.ProcessPath, usage.ProcessDescription });
        }

        [Fact]
        public void MetadataIsReadAgainOnlyWhenThePortsChangeOrAfterClearCaches()
        {
            StandIns.Machine();
            const string com1 = @"SYSTEM\CurrentControlSet\Enum\ACPI\PNP0501\0";
            PortScanner scanner = new PortScanner();
            scanner.Scan();
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(com1, true)) key.SetValue("FriendlyName", "Porta rinominata");
                Assert.Equal("Communications Port (COM1)", Port(scanner.Scan(), "COM1").Info.FriendlyName);
                scanner.ClearCaches();
                Assert.Equal("Porta rinominata", Port(scanner.Scan(), "COM1").Info.FriendlyName);

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(com1, true)) key.SetValue("FriendlyName", "Di nuovo");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialComm, true)) key.SetValue(@"\Device\Serial1", "COM2");
                ScanSnapshot snapshot = scanner.Scan();
                Assert.Equal("Di nuovo", Port(snapshot, "COM1").Info.FriendlyName);
                Assert.Equal(new[] { "COM1", "COM2", "COM3" }, snapshot.Ports.Take(3).Select(p => p.Info.PortName));
                Assert.Null(Port(snapshot, "COM2").Info.PnpId);
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(com1, true)) key.SetValue("FriendlyName", "Communications Port (COM1)");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialComm, true)) key.DeleteValue(@"\Device\Serial1", false);
            }
        }

        [Fact]
        public void NoSerialCommKeyGivesNoPortsAndTheWindowSaysSo()
        {
            StandIns.Machine();
            string[] names;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialComm))
                names = key.GetValueNames().Select(n => n + "=" + key.GetValue(n)).ToArray();
            Registry.LocalMachine.DeleteSubKeyTree(SerialComm);
            MainForm form = null;
            try
            {
                form = StandIns.Open();
                Assert.Null(StandIns.Latest(form).Error);
                PortListView list = StandIns.Get<PortListView>(form, "_list");
                Assert.Empty(JobTests.Shown(form));
                Assert.False(list.IsLoading);
                Assert.Equal("Nessuna porta COM rilevata", StandIns.Get<string>(list, "_emptyTitle"));
            }
            finally
            {
                if (form != null) StandIns.Close(form);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SerialComm))
                    foreach (string pair in names) key.SetValue(pair.Split('=')[0], pair.Split('=')[1]);
            }
        }
    }
}
