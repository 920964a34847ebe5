/*
 * Lists installed printers with a health label, and sends raw receipt bytes either over TCP to a
 * network printer or through the Windows spooler to an installed printer. Both List and SendRaw go
 * through Health.Read, which opens the printer with use access and copies its attributes and
 * status bits from PRINTER_INFO_2 into a State record. NeedsAttention decides from that State
 * whether a local job is refused. Short and Explain turn the same bits into a list label or a
 * cashier sentence, checking them in nearly the same priority order. Only after the check passes
 * does Spooler.Write open the printer again and spool the bytes as one RAW document.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace BririVex.Desktop;

/// <summary>
/// Everything that prints, and finds out why something <i>won't</i> print.
///
/// Before a job goes to a local printer, Windows is asked whether that printer is actually able
/// to print. If it is not, the cashier gets a plain explanation instead of a job that silently
/// sits in the queue.
/// </summary>
public static class Printing
{
    // ------------------------------------------------------------------ printer list

    /// <summary>One installed printer as shown in the printer list.</summary>
    public sealed record PrinterRow(string Name, bool IsDefault, bool Offline, string? Port, string Status);

    /// <summary>Every installed printer, with enough health detail to tell a cashier <i>why</i>
    /// nothing is coming out — instead of silently spooling into a dead device.</summary>
    public static List<PrinterRow> List()
    {
        string? defaultName = null;
        // If PrinterSettings cannot report a default, the exception is swallowed and defaultName
        // stays null, so the list still builds with no row marked as default.
        try { defaultName = new PrinterSettings().PrinterName; } catch { }
        var rows = new List<PrinterRow>();
        foreach (string name in PrinterSettings.InstalledPrinters)
        {
            // Read never throws, so one broken driver cannot stop the rest of the list from being
            // built.
            var h = Health.Read(name);
            rows.Add(new PrinterRow(
                Name: name,
                IsDefault: string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                Offline: Health.NeedsAttention(h),
                Port: h.Port,
                Status: Health.Short(h)));
        }
        // Descending on a bool puts true first, so the default printer heads the list and the rest
        // follow by name; e.g. a default named "Z" still comes before "A".
        return rows.OrderByDescending(r => r.IsDefault).ThenBy(r => r.Name).ToList();
    }

    // ------------------------------------------------------------------ raw printing

    /// <summary>
    /// Sends raw ESC/POS bytes to the chosen printer, covering the TWO ways a receipt printer
    /// is attached: a USB device installed as a Windows printer, and a network printer at an
    /// IP address (port 9100 unless another is given). A Windows printer is checked first and
    /// the job is refused with an explanation when the printer needs attention.
    /// </summary>
    public static void SendRaw(string connection, string? printer, string? host, int port, byte[] data, string docName)
    {
        // The comparison is exact and case-sensitive, so any other connection value, including
        // "Network", takes the local spooler path.
        if (connection == "network")
        {
            if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("Enter the printer's IP address.");
            using var tcp = new TcpClient();
            // A port of zero or below falls back to 9100. The connect is waited on for at most
            // four seconds, and the using declaration disposes the TcpClient when the method
            // leaves.
            if (!tcp.ConnectAsync(host.Trim(), port <= 0 ? 9100 : port).ContinueWith(_ => { }).Wait(TimeSpan.FromSeconds(4)) || !tcp.Connected)
                throw new InvalidOperationException(
                    $"No answer from the printer at {host}:{(port <= 0 ? 9100 : port)}. Check its IP address and that it is on the same network.");
            using var stream = tcp.GetStream();
            // Bytes go out unchanged and no health query is made, so for a network printer the
            // only errors reported are failing to connect or failing to write.
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return;
        }

        if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("Choose the printer first.");
        var st = Health.Read(printer);
        // Installed is false only when Windows could not open the printer at all, so this case is
        // reported before any status bits are looked at.
        if (!st.Installed)
            throw new InvalidOperationException(Health.Explain(printer, st));

        // A printer that is switched off, out of paper, or offline does not *throw* from a
        // queued write — it sits in a print QUEUE forever, so the cashier sees "sent" and
        // nothing comes out. Ask Windows first and say what is actually wrong.
        if (Health.NeedsAttention(st))
            throw new InvalidOperationException(Health.Explain(printer, st));

        // Write opens the printer a second time, so the state can change between the check above
        // and the spooled job.
        Spooler.Write(printer, data, docName);
    }

    /// <summary>
    /// Spools raw bytes unchanged, as type RAW — the only way to get control codes to an ESC/POS
    /// printer, since a normal print job would render them as text.
    /// </summary>
    private static class Spooler
    {
        /// <summary>
        /// OpenPrinter here receives a null defaults pointer, unlike the Health overload, which
        /// asks for use access explicitly.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out nint h, nint defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(nint h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(nint h, int level, [In] DocInfo di);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(nint h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(nint h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(nint h);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(nint h, nint buf, int count, out int written);

        /// <summary>
        /// Mirrors DOC_INFO_1 with its name, output file and data type. Output stays null so the
        /// job goes to the printer's port and not to a file. It is a class so it marshals as the
        /// pointer StartDocPrinter expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo { public string Name = null!; public string? Output; public string DataType = null!; }

        public static void Write(string printer, byte[] data, string docName)
        {
            if (!OpenPrinter(printer, out var h, 0))
                throw new InvalidOperationException($"Windows could not open printer '{printer}'.");
            // WritePrinter takes a raw pointer, so the managed array is copied into unmanaged
            // memory. The outer finally frees this memory and closes the printer handle on every
            // path.
            var buf = Marshal.AllocCoTaskMem(data.Length);
            try
            {
                Marshal.Copy(data, 0, buf, data.Length);
                // Level 1 matches the DocInfo layout. A zero return means no job was created, so
                // only the outer finally runs and EndDocPrinter is never called.
                if (StartDocPrinter(h, 1, new DocInfo { Name = docName, DataType = "RAW" }) == 0)
                    throw new InvalidOperationException($"Printer '{printer}' refused the job.");
                try
                {
                    StartPagePrinter(h);
                    // A partial write counts as failure: e.g. 512 bytes sent but 300 accepted
                    // throws. The finally still calls EndDocPrinter to close the job.
                    if (!WritePrinter(h, buf, data.Length, out int written) || written != data.Length)
                        throw new InvalidOperationException($"Printer '{printer}' did not take the whole job.");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { Marshal.FreeCoTaskMem(buf); ClosePrinter(h); }
        }
    }

    // ------------------------------------------------------------------ health diagnostics

    /// <summary>
    /// Asks the Windows print spooler whether a printer is actually OK — in its own class so the
    /// struct layout and the GetPrinter call stay together and nothing else has to know them.
    ///
    /// A USB thermal printer that is OFFLINE or OUT OF PAPER otherwise looks perfectly healthy:
    /// the job spools and NOTHING comes out. One stuck job can also leave the spooler queue
    /// PAUSED, so every receipt after it lands in the same dead queue until somebody clears it.
    /// </summary>
    public static class Health
    {
        private const uint ACCESS_USE = 0x0008;          // PRINTER_ACCESS_USE
        private const uint ATTR_WORK_OFFLINE = 0x0400;   // PRINTER_ATTRIBUTE_WORK_OFFLINE
        /// <summary>
        /// These bits come from PRINTER_INFO_2.Status and several can be set at once. Short and
        /// Explain report only the first one they match.
        /// </summary>
        private const uint PAUSED = 0x0001;
        private const uint ERROR = 0x0002;
        private const uint PAPER_JAM = 0x0008;
        private const uint PAPER_OUT = 0x0010;
        private const uint OFFLINE = 0x0080;
        private const uint NOT_AVAILABLE = 0x1000;
        private const uint DOOR_OPEN = 0x00400000;
        /// <summary>
        /// USER_INTERVENTION is shown as "Error" in the list but is not part of NeedsAttention, so
        /// on its own it never blocks a job.
        /// </summary>
        private const uint USER_INTERVENTION = 0x00100000;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out nint h, ref Defaults d);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(nint h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinter(nint h, int level, nint buf, int size, out int needed);

        /// <summary>
        /// Mirrors PRINTER_DEFAULTS. The data type and devmode pointers stay zero, so only the
        /// access right is requested.
        /// </summary>
        private struct Defaults { public nint DataType, DevMode; public uint DesiredAccess; }

        /// <summary>PRINTER_INFO_2. The order MUST match the Win32 struct exactly or GetPrinter
        /// reads the wrong offsets.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Info2
        {
            /// <summary>
            /// Thirteen pointers followed by eight uints. Only PortName, Attributes and Status are
            /// read. The pointers refer into the same buffer, so PortName must be copied to a
            /// string before that buffer is freed.
            /// </summary>
            public nint ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location,
                DevMode, SepFile, PrintProcessor, DataType, Parameters, SecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
        }

        /// <summary>
        /// Installed is false only when the open fails. Port can be null and Status zero when no
        /// detail was read, and every check treats that as ready.
        /// </summary>
        public sealed record State(bool Installed, string? Port, bool WorkOffline, uint Status);

        /// <summary>
        /// Reads a printer's spooler status without printing anything.
        ///
        /// Deliberately tolerant: if PRINTER_INFO_2 cannot be read the printer is reported as
        /// healthy — a missing report must never manufacture a fault.
        /// </summary>
        public static State Read(string printer)
        {
            // Any exception, including a marshaling failure, lands in the final catch, which
            // reports an installed and healthy printer.
            try
            {
                var defaults = new Defaults { DesiredAccess = ACCESS_USE };
                if (!OpenPrinter(printer, out var h, ref defaults))
                    return new State(false, null, false, 0);
                try
                {
                    // The first call passes no buffer. It is expected to fail and only report the
                    // byte count needed, so its return value is ignored.
                    GetPrinter(h, 2, 0, 0, out int needed);
                    // When no size is reported there is no detail to read, so the printer is
                    // reported healthy rather than faulted.
                    if (needed <= 0) return new State(true, null, false, 0);
                    var buf = Marshal.AllocHGlobal(needed);
                    try
                    {
                        if (!GetPrinter(h, 2, buf, needed, out _)) return new State(true, null, false, 0);
                        // The struct sits at the start of the buffer, and the strings its pointers
                        // refer to follow in the same block.
                        var info = Marshal.PtrToStructure<Info2>(buf);
                        return new State(true,
                            Marshal.PtrToStringUni(info.PortName),
                            (info.Attributes & ATTR_WORK_OFFLINE) != 0,
                            info.Status);
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                finally { ClosePrinter(h); }
            }
            catch { return new State(true, null, false, 0); }
        }

        /// <summary>True when printing now would silently go nowhere. OFFLINE, NOT AVAILABLE,
        /// OUT OF PAPER, a JAM, an open COVER, PAUSED or a hard ERROR all qualify.</summary>
        public static bool NeedsAttention(State s) =>
            s.Installed && (s.WorkOffline || (s.Status & (ERROR | PAUSED | OFFLINE | NOT_AVAILABLE | PAPER_JAM | PAPER_OUT | DOOR_OPEN)) != 0);

        /// <summary>A short cashier-readable label for the printer list.</summary>
        public static string Short(State s)
        {
            // The order sets the priority: e.g. a Status with both PAPER_OUT and OFFLINE set shows
            // "Out of paper", because the paper check runs first.
            if (!s.Installed) return "Not installed";
            if ((s.Status & PAPER_OUT) != 0) return "Out of paper";
            if ((s.Status & PAPER_JAM) != 0) return "Paper jam";
            if ((s.Status & DOOR_OPEN) != 0) return "Cover open";
            if (s.WorkOffline || (s.Status & (OFFLINE | NOT_AVAILABLE)) != 0) return "Offline";
            if ((s.Status & PAUSED) != 0) return "Paused";
            // This line is reached only when no earlier bit matched. USER_INTERVENTION alone shows
            // "Error" here while NeedsAttention still lets the job through.
            if ((s.Status & (ERROR | USER_INTERVENTION)) != 0) return "Error";
            return "Ready";
        }

        /// <summary>Plain-English sentence for the cashier — never a raw HRESULT dump.</summary>
        public static string Explain(string printer, State s)
        {
            if (!s.Installed) return $"Printer '{printer}' is not installed on this PC. Choose another printer in Setting > Printer Setting, or reinstall its driver.";
            // The suffix is empty when the port is unknown; a port named USB001 gives " (port
            // USB001)". Only the offline and error sentences use it.
            string port = string.IsNullOrEmpty(s.Port) ? "" : $" (port {s.Port})";
            if ((s.Status & PAPER_OUT) != 0) return $"Printer '{printer}' is out of paper. Load a new roll and print again.";
            if ((s.Status & PAPER_JAM) != 0) return $"Printer '{printer}' has a paper jam. Clear it and print again.";
            if ((s.Status & DOOR_OPEN) != 0) return $"Printer '{printer}' has its cover open. Close it and print again.";
            if (s.WorkOffline || (s.Status & (OFFLINE | NOT_AVAILABLE)) != 0)
                return $"Windows shows printer '{printer}' as offline{port}. Check it is switched on and the USB cable is plugged in. " +
                       $"If the cable moved to another USB socket: Control Panel > Devices and Printers > right-click the printer > Printer properties > Ports, tick its USB port, then Print Test Page.";
            if ((s.Status & PAUSED) != 0) return $"Printer '{printer}' is paused. Control Panel > Devices and Printers > right-click it > See what's printing > Printer menu > untick Pause Printing.";
            // Catch-all for ERROR, and for any state passed in without NeedsAttention being
            // checked first, including a healthy one.
            return $"Printer '{printer}' is in an error state{port}. Switch it off and on, cancel stuck jobs in Control Panel > Devices and Printers > See what's printing, then print again.";
        }
    }
}
