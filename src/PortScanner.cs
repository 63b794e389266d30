using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VediCom
{
    /// <summary>Descrizione statica di una porta COM: nome, percorso del dispositivo e metadati.</summary>
    internal sealed class PortInfo
    {
        public string PortName;
        public string DevicePath;
        public string FriendlyName;
        public string Description;
        public string Manufacturer;
        public string Service;
        public string PnpId;
        public string Location;
        public string VidPid;
        public string Transport;
    }

    /// <summary>Processo che detiene un handle aperto su una porta.</summary>
    internal sealed class PortUsage
    {
        public int ProcessId;
        public string ProcessName;
        public string ProcessDescription;
        public string ProcessPath;
        public bool SameAsUs;
    }

    /// <summary>
    /// A port counts as busy exactly when at least one process holds it open.
    /// </summary>
    internal sealed class PortStatus
    {
        public PortInfo Info;
        /// <summary>
        /// The list object is fixed per status; entries are added, never replaced.
        /// </summary>
        public readonly List<PortUsage> Usages = new List<PortUsage>();
        public bool IsBusy { get { return Usages.Count > 0; } }
    }

    /// <summary>
    /// Result of one full scan; Timestamp is set when the snapshot is created, and Error non-empty
    /// means the scan reported a failure shown in the footer.
    /// </summary>
    internal sealed class ScanSnapshot
    {
        public List<PortStatus> Ports = new List<PortStatus>();
        public DateTime Timestamp = DateTime.Now;
        public bool Elevated;
        public long DurationMs;
        public int HandlesScanned;
        public bool LegacyHandleTable;
        public string Error;
    }

    /// <summary>
    /// Reads the COM ports from the registry and the processes that hold them open from the
    /// system handle table. Scan runs on MainForm's worker thread and never throws: a failure
    /// ends up in ScanSnapshot.Error beside the ports found so far.
    /// </summary>
    internal sealed class PortScanner
    {
        private const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";

        private static readonly Regex VidPattern = new Regex(@"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        private static readonly Regex PidPattern = new Regex(@"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        private static readonly int OwnProcessId = Process.GetCurrentProcess().Id;

        // Metadata of the last set of ports; read again when the set changes or after ClearCaches.
        private string _portSetKey;
        private List<PortInfo> _portInfos;
        // Object type names by ObjectTypeIndex, asked once each.
        private Dictionary<int, string> _typeNames = new Dictionary<int, string>();
        // Process details by pid, kept while the pid still runs the same image.
        private Dictionary<int, PortUsage> _processes = new Dictionary<int, PortUsage>();
        private int _tableSize = 0x40000;

        public ScanSnapshot Scan()
        {
            ScanSnapshot snapshot = new ScanSnapshot();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    snapshot.Elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                ReadPorts(snapshot);
                FindHolders(snapshot);
            }
            catch (Exception ex)
            {
                snapshot.Error = ex.Message;
            }
            snapshot.DurationMs = watch.ElapsedMilliseconds;
            return snapshot;
        }

        public void ClearCaches()
        {
            _portSetKey = null;
            _portInfos = null;
            _typeNames = new Dictionary<int, string>();
            _processes = new Dictionary<int, PortUsage>();
        }

        // ------------------------------------------------------------------ porte e metadati
        private void ReadPorts(ScanSnapshot snapshot)
        {
            // SERIALCOMM: value name = device path, data = port name.
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SerialCommKey))
            {
                if (key != null)
                    foreach (string device in key.GetValueNames())
                    {
                        string port = key.GetValue(device) as string;
                        if (!string.IsNullOrEmpty(port)) found.Add(new KeyValuePair<string, string>(device, port));
                    }
            }
            found.Sort((a, b) => ComparePorts(a.Value, b.Value));

            string setKey = string.Join("|", found.ConvertAll(p => p.Value + "=" + p.Key).ToArray());
            if (setKey == _portSetKey && _portInfos != null)
            {
                foreach (PortInfo info in _portInfos) snapshot.Ports.Add(new PortStatus { Info = info });
                return;
            }

            List<PortInfo> infos = new List<PortInfo>();
            foreach (KeyValuePair<string, string> pair in found)
            {
                PortInfo info = new PortInfo { PortName = pair.Value, DevicePath = pair.Key };
                infos.Add(info);
                snapshot.Ports.Add(new PortStatus { Info = info });
            }
            if (infos.Count > 0)
            {
                using (RegistryKey enumRoot = Registry.LocalMachine.OpenSubKey(EnumKey))
                {
                    Dictionary<string, string> instances = FindDeviceInstances(enumRoot);
                    foreach (PortInfo info in infos)
                    {
                        string instance;
                        if (instances.TryGetValue(info.PortName, out instance)) ReadDevice(enumRoot, instance, info);
                    }
                }
            }
            _portInfos = infos;
            _portSetKey = setKey;
        }

        /// <summary>COM2 before COM10; names without a number after "COM" go last, by name.</summary>
        private static int ComparePorts(string a, string b)
        {
            int byNumber = PortNumber(a).CompareTo(PortNumber(b));
            return byNumber != 0 ? byNumber : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static int PortNumber(string name)
        {
            int number;
            if (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(3), out number))
                return number;
            return int.MaxValue;
        }

        /// <summary>
        /// Port name to device instance ID (enumerator\device\instance), from every device key
        /// whose "Device Parameters" names a port.
        /// </summary>
        private static Dictionary<string, string> FindDeviceInstances(RegistryKey enumRoot)
        {
            Dictionary<string, string> instances = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string enumerator in SubKeyNames(enumRoot))
                using (RegistryKey enumeratorKey = enumRoot.OpenSubKey(enumerator))
                    foreach (string device in SubKeyNames(enumeratorKey))
                        using (RegistryKey deviceKey = enumeratorKey.OpenSubKey(device))
                            foreach (string instance in SubKeyNames(deviceKey))
                                using (RegistryKey parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters"))
                                {
                                    string port = parameters == null ? null : parameters.GetValue("PortName") as string;
                                    if (!string.IsNullOrEmpty(port))
                                        instances[port] = enumerator + @"\" + device + @"\" + instance;
                                }
            return instances;
        }

        private static string[] SubKeyNames(RegistryKey key)
        {
            return key == null ? new string[0] : key.GetSubKeyNames();
        }

        private static void ReadDevice(RegistryKey enumRoot, string instance, PortInfo info)
        {
            using (RegistryKey key = enumRoot.OpenSubKey(instance))
            {
                if (key == null) return;
                info.FriendlyName = key.GetValue("FriendlyName") as string;
                info.Description = InfText(key.GetValue("DeviceDesc") as string);
                info.Manufacturer = InfText(key.GetValue("Mfg") as string);
                info.Service = key.GetValue("Service") as string;
                info.Location = key.GetValue("LocationInformation") as string;
            }
            info.PnpId = instance;
            Match vid = VidPattern.Match(instance);
            Match pid = PidPattern.Match(instance);
            if (vid.Success && pid.Success)
                info.VidPid = (vid.Groups[1].Value + ":" + pid.Groups[1].Value).ToUpperInvariant();
            info.Transport = TransportOf(instance.Substring(0, instance.IndexOf('\\')));
        }

        /// <summary>"@file.inf,%key%;Text" gives "Text"; any other value is returned as it is.</summary>
        private static string InfText(string value)
        {
            if (value == null || !value.StartsWith("@")) return value;
            int separator = value.LastIndexOf(';');
            return separator >= 0 ? value.Substring(separator + 1) : value;
        }

        private static string TransportOf(string enumerator)
        {
            switch (enumerator.ToUpperInvariant())
            {
                case "USB":
                case "FTDIBUS":
                    return "USB";
                case "BTHENUM":
                    return "Bluetooth";
                case "ROOT":
                    return "Virtuale";
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------ handle aperti
        private void FindHolders(ScanSnapshot snapshot)
        {
            IntPtr table;
            int status = QueryHandleTable(Native.SystemExtendedHandleInformation, out table);
            if (status == Native.STATUS_INVALID_INFO_CLASS)
            {
                snapshot.LegacyHandleTable = true;
                status = QueryHandleTable(Native.SystemHandleInformation, out table);
            }
            if (status < 0)
            {
                snapshot.Error = string.Format("tabella degli handle non leggibile (NTSTATUS 0x{0:X8})", status);
                return;
            }

            Dictionary<string, PortStatus> byDevice = new Dictionary<string, PortStatus>(StringComparer.OrdinalIgnoreCase);
            foreach (PortStatus port in snapshot.Ports) byDevice[port.Info.DevicePath] = port;
            Dictionary<int, IntPtr> owners = new Dictionary<int, IntPtr>();
            // Details of each holding process, read once per scan however many ports it holds.
            Dictionary<int, PortUsage> holders = new Dictionary<int, PortUsage>();
            try
            {
                // 64-bit layouts: the extended table has two ULONG_PTR of header and 40-byte
                // entries (Object, UniqueProcessId, HandleValue, GrantedAccess, two USHORT with
                // ObjectTypeIndex second, ...); the legacy one a ULONG count padded to a pointer
                // and 24-byte entries (USHORT pid, USHORT, UCHAR type, UCHAR, USHORT handle, ...).
                bool legacy = snapshot.LegacyHandleTable;
                int ptr = IntPtr.Size;
                long count = legacy ? (uint)Marshal.ReadInt32(table) : Marshal.ReadIntPtr(table).ToInt64();
                int first = legacy ? ptr : 2 * ptr;
                int entrySize = legacy ? 8 + 2 * ptr : 3 * ptr + 16;
                snapshot.HandlesScanned = (int)count;
                for (long i = 0; i < count && byDevice.Count > 0; i++)
                {
                    IntPtr entry = new IntPtr(table.ToInt64() + first + i * entrySize);
                    int pid = legacy ? (ushort)Marshal.ReadInt16(entry) : (int)Marshal.ReadIntPtr(entry, ptr).ToInt64();
                    IntPtr handle = legacy ? new IntPtr((ushort)Marshal.ReadInt16(entry, 6)) : Marshal.ReadIntPtr(entry, 2 * ptr);
                    int typeIndex = legacy ? Marshal.ReadByte(entry, 4) : (ushort)Marshal.ReadInt16(entry, 3 * ptr + 6);

                    PortStatus port;
                    string name = FileObjectName(pid, handle, typeIndex, owners);
                    if (name == null || !byDevice.TryGetValue(name, out port)) continue;
                    // One entry per process and port, however many handles it holds.
                    if (port.Usages.Exists(u => u.ProcessId == pid)) continue;
                    PortUsage usage;
                    if (!holders.TryGetValue(pid, out usage)) holders[pid] = usage = Usage(pid);
                    port.Usages.Add(usage);
                }
            }
            finally
            {
                foreach (IntPtr owner in owners.Values) if (owner != IntPtr.Zero) Native.CloseHandle(owner);
                Marshal.FreeHGlobal(table);
            }
        }

        /// <summary>Grows the buffer while the table does not fit; on failure the buffer is freed.</summary>
        private int QueryHandleTable(int infoClass, out IntPtr table)
        {
            while (true)
            {
                table = Marshal.AllocHGlobal(_tableSize);
                int needed;
                int status = Native.NtQuerySystemInformation(infoClass, table, _tableSize, out needed);
                if (status >= 0) return status;
                Marshal.FreeHGlobal(table);
                table = IntPtr.Zero;
                if (status != Native.STATUS_INFO_LENGTH_MISMATCH) return status;
                // Handles open between the two calls, so the new size leaves room beyond the answer.
                _tableSize = Math.Max(_tableSize * 2, needed + 0x10000);
            }
        }

        /// <summary>
        /// The object name of a File handle of another process, through a duplicate in this one;
        /// null for other types and for whatever cannot be opened or asked.
        /// </summary>
        private string FileObjectName(int pid, IntPtr handle, int typeIndex, Dictionary<int, IntPtr> owners)
        {
            string type;
            bool known = _typeNames.TryGetValue(typeIndex, out type);
            if (known && type != "File") return null;

            IntPtr owner;
            if (!owners.TryGetValue(pid, out owner))
            {
                owner = Native.OpenProcess(Native.PROCESS_DUP_HANDLE, false, pid);
                owners[pid] = owner;
            }
            IntPtr copy;
            if (owner == IntPtr.Zero ||
                !Native.DuplicateHandle(owner, handle, Native.GetCurrentProcess(), out copy, 0, false, Native.DUPLICATE_SAME_ACCESS))
                return null;
            try
            {
                if (!known)
                {
                    type = QueryObjectText(copy, Native.ObjectTypeInformation);
                    if (type == null) return null;
                    _typeNames[typeIndex] = type;
                    if (type != "File") return null;
                }
                // A name query on a synchronous pipe waits as long as the pipe's pending read,
                // possibly forever; GetFileType does not wait, so pipes are left out first.
                if (Native.GetFileType(copy) == Native.FILE_TYPE_PIPE) return null;
                return QueryObjectText(copy, Native.ObjectNameInformation);
            }
            finally
            {
                Native.CloseHandle(copy);
            }
        }

        /// <summary>The UNICODE_STRING that opens the answer of NtQueryObject, for name and type alike.</summary>
        private static string QueryObjectText(IntPtr handle, int infoClass)
        {
            int size = 0x400;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int needed;
                    int status = Native.NtQueryObject(handle, infoClass, buffer, size, out needed);
                    if (status >= 0)
                    {
                        int length = (ushort)Marshal.ReadInt16(buffer);
                        IntPtr text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                        return length == 0 || text == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(text, length / 2);
                    }
                    if (needed <= size) return null;
                    size = needed;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            return null;
        }

        private PortUsage Usage(int pid)
        {
            string path = ImagePath(pid);
            PortUsage usage;
            // The path is read every scan, so a pid reused by another program gets new details.
            if (_processes.TryGetValue(pid, out usage) && usage.ProcessPath == path) return usage;
            usage = new PortUsage { ProcessId = pid, ProcessPath = path, SameAsUs = pid == OwnProcessId };
            if (path != null)
            {
                usage.ProcessName = Path.GetFileNameWithoutExtension(path);
                try { usage.ProcessDescription = FileVersionInfo.GetVersionInfo(path).FileDescription; }
                catch { }
            }
            _processes[pid] = usage;
            return usage;
        }

        private static string ImagePath(int pid)
        {
            IntPtr process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                StringBuilder path = new StringBuilder(1024);
                int size = path.Capacity;
                return Native.QueryFullProcessImageNameW(process, 0, path, ref size) ? path.ToString() : null;
            }
            finally
            {
                Native.CloseHandle(process);
            }
        }
    }
}
