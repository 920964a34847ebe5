/*
 * Tests of Printing: the health rules that decide whether a local job is refused and what the
 * cashier is told, raw bytes sent to a network printer (a local TCP listener stands in for it),
 * the local path through the spooler stand-in in stubs/winspool (its folder is set per test with
 * BRIRIVEX_WINSPOOL_DIR), and the printer list, whose printers Mono takes from CUPS: .ci/desktop
 * adds the raw queues Till (the default) and Backroom.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using State = BririVex.Desktop.Printing.Health.State;

namespace BririVex.Desktop.Tests;

/// <summary>
/// Checks the Health rules on hand-built State values first, then the parts that touch the outside.
/// Printing.List and local SendRaw read printer folders that each test creates in a fresh spooler
/// folder through WithSpooler. Network SendRaw is checked against a loopback listener.
/// </summary>
public class PrintingTests
{
    // PRINTER_INFO_2 status bits, as Printing.Health reads them.
    const uint Paused = 0x1, Error = 0x2, PaperJam = 0x8, PaperOut = 0x10, Offline = 0x80,
        NotAvailable = 0x1000, UserIntervention = 0x100000, DoorOpen = 0x400000;

    /// <summary>
    /// Builds the State of an installed printer in State's argument order of installed, port,
    /// work-offline flag and status bits; the defaults give a healthy printer.
    /// </summary>
    static State Ready(uint status = 0, bool workOffline = false, string? port = null) => new(true, port, workOffline, status);

    [Fact]
    public void NeedsAttention_blocks_faults_but_not_user_intervention_or_a_missing_printer()
    {
        // Each fault bit on its own must be enough to block a job.
        foreach (uint bit in new[] { Paused, Error, PaperJam, PaperOut, Offline, NotAvailable, DoorOpen })
            Assert.True(Printing.Health.NeedsAttention(Ready(bit)), $"status 0x{bit:x}");
        Assert.True(Printing.Health.NeedsAttention(Ready(workOffline: true)));
        Assert.False(Printing.Health.NeedsAttention(Ready()));
        // UserIntervention alone does not block, although Short still labels it Error.
        Assert.False(Printing.Health.NeedsAttention(Ready(UserIntervention)));
        // A printer that is not installed is not counted here even with a fault bit set; SendRaw
        // refuses it with its own not-installed message.
        Assert.False(Printing.Health.NeedsAttention(new State(false, null, false, PaperOut)));
    }

    [Fact]
    public void Short_labels_follow_the_priority_order()
    {
        Assert.Equal("Not installed", Printing.Health.Short(new State(false, null, true, PaperOut)));
        // With every fault set, paper out wins; together with the lines below this fixes the order
        // paper out, jam, cover open, offline, paused, error.
        Assert.Equal("Out of paper", Printing.Health.Short(Ready(PaperOut | PaperJam | DoorOpen | Offline | Paused | Error)));
        Assert.Equal("Paper jam", Printing.Health.Short(Ready(PaperJam | DoorOpen | Offline)));
        Assert.Equal("Cover open", Printing.Health.Short(Ready(DoorOpen | Offline)));
        // The work-offline flag and NotAvailable both rank as offline, above Paused.
        Assert.Equal("Offline", Printing.Health.Short(Ready(Paused, workOffline: true)));
        Assert.Equal("Offline", Printing.Health.Short(Ready(NotAvailable | Paused)));
        Assert.Equal("Paused", Printing.Health.Short(Ready(Paused | Error)));
        Assert.Equal("Error", Printing.Health.Short(Ready(Error)));
        Assert.Equal("Error", Printing.Health.Short(Ready(UserIntervention)));
        Assert.Equal("Ready", Printing.Health.Short(Ready()));
    }

    [Fact]
    public void Explain_follows_the_same_priority_and_names_the_port()
    {
        string Explain(State s) => Printing.Health.Explain("P1", s);
        Assert.StartsWith("Printer 'P1' is not installed on this PC.", Explain(new State(false, "USB001", false, PaperOut)));
        Assert.StartsWith("Printer 'P1' is out of paper.", Explain(Ready(PaperOut | PaperJam | Offline)));
        Assert.StartsWith("Printer 'P1' has a paper jam.", Explain(Ready(PaperJam | DoorOpen)));
        Assert.StartsWith("Printer 'P1' has its cover open.", Explain(Ready(DoorOpen | Offline)));
        // When the port is known it is added in parentheses; without it the offline sentence ends
        // at the period and more text follows.
        Assert.StartsWith("Windows shows printer 'P1' as offline (port USB001).", Explain(Ready(Offline | Paused, port: "USB001")));
        Assert.StartsWith("Windows shows printer 'P1' as offline. ", Explain(Ready(workOffline: true)));
        Assert.StartsWith("Printer 'P1' is paused.", Explain(Ready(Paused | Error)));
        Assert.StartsWith("Printer 'P1' is in an error state (port USB001).", Explain(Ready(Error, port: "USB001")));
    }

    [Fact]
    public void List_puts_the_default_first_then_the_rest_by_name_with_their_health()
    {
        WithSpooler(spool =>
        {
            Directory.CreateDirectory(Path.Combine(spool, "Till"));
            File.WriteAllText(Path.Combine(spool, "Till", "status"), "0x10 0 USB001");
            var rows = Printing.List();
            Assert.Equal(new Printing.PrinterRow("Till", true, true, "USB001", "Out of paper"), rows[0]);
            // Backroom comes from the CUPS queues but has no folder in the spooler, so it is
            // listed as not installed rather than left out.
            Assert.Contains(new Printing.PrinterRow("Backroom", false, false, null, "Not installed"), rows);
            // Apart from the default in first place, the rows must be in name order.
            Assert.Equal(rows.Skip(1).Select(r => r.Name).OrderBy(n => n), rows.Skip(1).Select(r => r.Name));
        });
    }

    [Fact]
    public async Task SendRaw_network_sends_the_bytes_unchanged_or_says_what_is_wrong()
    {
        byte[] job = { 0x1b, 0x40, (byte)'H', (byte)'i', 0x0a, 0x1d, 0x56, 0x00 };
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // One client is accepted and read until it closes, so this task finishes only once SendRaw
        // has closed its connection.
        var received = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            using var copy = new MemoryStream();
            client.GetStream().CopyTo(copy);
            return copy.ToArray();
        });
        // The host is padded with spaces, which SendRaw has to trim.
        Printing.SendRaw("network", null, " 127.0.0.1 ", port, job, "Receipt");
        // Ten seconds bounds the wait, so a send that never closes fails the test instead of
        // hanging it.
        Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
        Assert.Equal(job, await received);
        listener.Stop();

        Assert.Equal("Enter the printer's IP address.",
            Assert.Throws<InvalidOperationException>(() => Printing.SendRaw("network", null, " ", 9100, job, "Receipt")).Message);
        // The listener is stopped, so the connection is refused.
        Assert.StartsWith($"No answer from the printer at 127.0.0.1:{port}.",
            Assert.Throws<InvalidOperationException>(() => Printing.SendRaw("network", null, "127.0.0.1", port, job, "Receipt")).Message);
    }

    [Fact]
    public void SendRaw_local_refuses_a_printer_that_needs_attention_and_spools_one_raw_document_otherwise()
    {
        WithSpooler(spool =>
        {
            string printer = Path.Combine(spool, "Counter 1");
            Directory.CreateDirectory(printer);
            byte[] job = { 0x1b, 0x40, (byte)'O', (byte)'K', 0x1d, 0x56, 0x00 };
            File.WriteAllText(Path.Combine(printer, "status"), "0x10 0 USB001");
            Assert.Equal("Printer 'Counter 1' is out of paper. Load a new roll and print again.",
                Assert.Throws<InvalidOperationException>(() => Printing.SendRaw("local", "Counter 1", null, 0, job, "Receipt")).Message);
            Assert.StartsWith("Printer 'Gone' is not installed on this PC.",
                Assert.Throws<InvalidOperationException>(() => Printing.SendRaw("local", "Gone", null, 0, job, "Receipt")).Message);
            // Neither refusal may leave a spooled file behind; only the status file remains.
            Assert.Equal(new[] { "status" }, Directory.GetFiles(printer).Select(Path.GetFileName));

            File.WriteAllText(Path.Combine(printer, "status"), "0 0 USB001");
            Printing.SendRaw("local", "Counter 1", null, 0, job, "Receipt");
            // A successful send adds one file named after a job number and the document name;
            // ordinal sorting keeps the expected order stable.
            Assert.Equal(new[] { "1-Receipt.RAW", "status" }, Directory.GetFiles(printer).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(job, File.ReadAllBytes(Path.Combine(printer, "1-Receipt.RAW")));
        });
    }

    /// <summary>Runs a test with the spooler stand-in's printers in a new empty folder.</summary>
    static void WithSpooler(Action<string> test)
    {
        string spool = Path.Combine(Path.GetTempPath(), "winspool-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(spool);
        Environment.SetEnvironmentVariable("BRIRIVEX_WINSPOOL_DIR", spool);
        try { test(spool); }
        finally
        {
            // Clearing the variable and deleting the folder in finally keeps a failing test from
            // leaking printers into the next one.
            Environment.SetEnvironmentVariable("BRIRIVEX_WINSPOOL_DIR", null);
            Directory.Delete(spool, true);
        }
    }
}
