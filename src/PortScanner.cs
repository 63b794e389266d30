using System;
using System.Collections.Generic;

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
}
