// Stands in for the fiscal printer that DrukarkaNovitusHDe drives (see the class comment below).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FiscalPrinterStandIn
{
    /// <summary>
    /// Stands in for the fiscal printer that DrukarkaNovitusHDe (DFPosnetThermal) drives: a TCP
    /// server on 127.0.0.1 speaking the Posnet Thermal protocol as that driver sends it.
    /// Frames are ESC P … ESC \; every command but the raw status query "0#s" ends with a two-digit
    /// hex checksum (XOR of the bytes after ESC P up to the checksum, starting from 255). Commands
    /// get no reply. A command the printer rejects (bad checksum, bad parameters, a VAT symbol whose
    /// rate is not set, a line value other than quantity × price, a total other than the sum of the
    /// lines, a line outside a receipt, a new receipt while one is open) sets an error code that the next status query reports once,
    /// and drops the open document. An error state set from outside (ErrorState, or "error N" on
    /// the control port) makes it execute nothing and report that code until it is cleared.
    /// Status reply: ESC P 1#X error;fiscal mode;transaction open;last receipt number;last invoice
    /// number/unique number ESC \.
    /// Receipts and invoices are numbered separately from 1. Each printed document (receipt,
    /// invoice, non-fiscal printout, copy, report, VAT rate change) is kept in Documents and, when a
    /// folder is given, written there as a text file "time-NNNN_KIND_number.txt".
    /// </summary>
    public class FiscalPrinterServer : IDisposable
    {
        private const char ESC = (char)27;
        private const decimal NotSet = 101;

        private readonly TcpListener _listener;
        private TcpListener _control;
        private readonly object _lock = new();
        private readonly List<PrintedDocument> _documents = new();
        private readonly decimal[] _vatRates = { 23, 8, 5, 0, 100, NotSet, NotSet };
        private PrintedDocument _open;
        private int _commandError;

        public FiscalPrinterServer(int port = 0, string folder = null)
        {
            Folder = folder;
            if (folder != null)
                Directory.CreateDirectory(folder);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() => Accept(_listener, Serve)) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public int ControlPort { get; private set; }
        public string Folder { get; }
        /// <summary>
        /// Error code the printer reports while it executes nothing; 0 = ready
        /// </summary>
        public int ErrorState { get; set; }
        public string UniqueNumber { get; set; } = "ABC12345678";
        public int LastReceiptNumber { get; set; }
        public int LastInvoiceNumber { get; set; }
        public int DrawerOpenings { get; private set; }
        public DateTime? Clock { get; private set; }
        public string Display { get; private set; }

        public IReadOnlyList<PrintedDocument> Documents
        {
            get { lock (_lock) return _documents.ToList(); }
        }

        /// <summary>
        /// Rates of the seven VAT slots A–G: 100 = exempt, 101 = not set
        /// </summary>
        public decimal[] VatRates
        {
            get { lock (_lock) return (decimal[])_vatRates.Clone(); }
        }

        /// <summary>
        /// Opens the control port: each line "error N" sets ErrorState to N, "ready" clears it
        /// </summary>
        public void StartControl(int port)
        {
            _control = new TcpListener(IPAddress.Loopback, port);
            _control.Start();
            ControlPort = ((IPEndPoint)_control.LocalEndpoint).Port;
            new Thread(() => Accept(_control, Control)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            _control?.Stop();
        }

        private static void Accept(TcpListener listener, Action<NetworkStream> serve)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try
                            {
                                serve(client.GetStream());
                            }
                            catch (IOException)
                            {
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
        }

        private void Control(NetworkStream stream)
        {
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true };
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "error" && int.TryParse(words[1], out int code))
                    ErrorState = code;
                else if (words.Length == 1 && words[0] == "ready")
                    ErrorState = 0;
                else
                {
                    writer.WriteLine("unknown command: " + line);
                    continue;
                }
                writer.WriteLine("error state " + ErrorState);
            }
        }

        private void Serve(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AddRange(chunk.Take(read));
                byte[] frame;
                while ((frame = NextFrame(buffer)) != null)
                {
                    byte[] reply = Execute(frame);
                    if (reply != null)
                        stream.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// Takes the content of the next whole frame (between the last ESC P before ESC \ and that
        /// ESC \) off the buffer; what comes before it is dropped
        /// </summary>
        private static byte[] NextFrame(List<byte> buffer)
        {
            int end = -1;
            for (int i = 0; i + 1 < buffer.Count && end < 0; i++)
                if (buffer[i] == ESC && buffer[i + 1] == '\\')
                    end = i;
            if (end < 0)
                return null;
            int start = end - 2;
            while (start >= 0 && !(buffer[start] == ESC && buffer[start + 1] == 'P'))
                start--;
            byte[] content = start < 0 ? null : buffer.GetRange(start + 2, end - start - 2).ToArray();
            buffer.RemoveRange(0, end + 2);
            return content ?? NextFrame(buffer);
        }

        private byte[] Execute(byte[] content)
        {
            string text = Encoding.UTF8.GetString(content);
            lock (_lock)
            {
                if (text == "0#s")
                    return Status();
                if (!ChecksumOk(content))
                {
                    Reject(2);
                    return null;
                }
                if (ErrorState > 0)
                    return null;
                string body = text[..^2];
                int i = 0;
                while (i < body.Length && (char.IsDigit(body[i]) || body[i] == ';'))
                    i++;
                try
                {
                    int[] parameters = body[..i].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    Command(body.Substring(i, 2), parameters, body[(i + 2)..].Split('\r'));
                }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException)
                {
                    Reject(e is ArgumentOutOfRangeException ? 7 : 4);
                }
            }
            return null;
        }

        private static bool ChecksumOk(byte[] content)
        {
            if (content.Length < 3)
                return false;
            int sum = 255;
            for (int i = 0; i < content.Length - 2; i++)
                sum ^= content[i];
            return Encoding.ASCII.GetString(content, content.Length - 2, 2) == sum.ToString("X2");
        }

        private void Reject(int code)
        {
            _commandError = code;
            _open = null;
        }

        private byte[] Status()
        {
            int error = ErrorState > 0 ? ErrorState : _commandError;
            _commandError = 0;
            int transaction = _open is { Kind: "PARAGON" or "FAKTURA" } ? 1 : 0;
            return Encoding.UTF8.GetBytes($"{ESC}P1#X{error};1;{transaction};{LastReceiptNumber};{LastInvoiceNumber}/{UniqueNumber}{ESC}\\");
        }

        private void Command(string command, int[] p, string[] fields)
        {
            switch (command)
            {
                case "$h":
                    // one parameter: receipt; the invoice header carries line counts and flags. A
                    // receipt or invoice still open must be ended or cancelled first.
                    if (_open is { Kind: "PARAGON" or "FAKTURA" })
                    {
                        Reject(4);
                        break;
                    }
                    _open = p.Length > 1
                        ? new PrintedDocument("FAKTURA") { Header = fields.Where(f => f.Length > 0).ToList() }
                        : new PrintedDocument("PARAGON");
                    break;
                case "$l":
                    if (_open is not { Kind: "PARAGON" or "FAKTURA" })
                    {
                        Reject(22);
                        break;
                    }
                    string[] amounts = fields[2].Split('/');
                    var line = new DocumentLine(fields[0], Number(fields[1]), amounts[0], Number(amounts[1]), Number(amounts[2]));
                    if (line.Vat.Length != 1 || line.Vat[0] < 'A' || line.Vat[0] > 'G' || _vatRates[line.Vat[0] - 'A'] > 100)
                        Reject(19);
                    else if (Math.Abs(Math.Round(line.Quantity * line.Price, 2) - line.Value) > 0.01m)
                        Reject(21);
                    else
                        _open.Lines.Add(line);
                    break;
                case "$e":
                    if (p[0] == 0)
                        _open = null;
                    else if (_open is not { Kind: "PARAGON" or "FAKTURA" })
                        Reject(22);
                    else if (Number(fields[^1].Split('/')[0]) != _open.Lines.Sum(l => l.Value))
                        Reject(28);
                    else
                    {
                        _open.Total = _open.Lines.Sum(l => l.Value);
                        _open.Number = _open.Kind == "PARAGON" ? ++LastReceiptNumber : ++LastInvoiceNumber;
                        Print(_open);
                        _open = null;
                    }
                    break;
                case "$p":
                    decimal[] rates = fields[0].Split('/').Take(p[0]).Select(Number).ToArray();
                    if (p[0] != _vatRates.Length || rates.Length != p[0])
                    {
                        Reject(3);
                        break;
                    }
                    rates.CopyTo(_vatRates, 0);
                    Print(new PrintedDocument("STAWKI_PTU")
                    {
                        Text = rates.Select((r, k) => $"{(char)('A' + k)} {(r > 100 ? "---" : r == 100 ? "zw." : r.ToString("0.00", CultureInfo.InvariantCulture) + "%")}").ToList()
                    });
                    break;
                case "$w":
                    if (p[1] == 0)
                        _open = new PrintedDocument("NIEFISKALNY");
                    else if (p[1] == 255)
                    {
                        if (_open is { Kind: "NIEFISKALNY" })
                            Print(_open);
                        _open = null;
                    }
                    else
                    {
                        if (_open is not { Kind: "NIEFISKALNY" })
                            _open = new PrintedDocument("NIEFISKALNY");
                        _open.Text.Add(fields[0]);
                    }
                    break;
                case "#r":
                    Print(new PrintedDocument("RAPORT_DOBOWY") { Text = { Date(p, 0) } });
                    break;
                case "#o":
                    Print(new PrintedDocument("RAPORT_OKRESOWY") { Text = { Date(p, 0) + " - " + Date(p, 3) } });
                    break;
                case "#k":
                    Print(new PrintedDocument("RAPORT_ZMIANY"));
                    break;
                case "#c":
                    PrintedDocument last = _documents.LastOrDefault(d => d.Kind is "PARAGON" or "FAKTURA");
                    if (last == null)
                    {
                        Reject(4);
                        break;
                    }
                    var copy = new PrintedDocument("KOPIA") { Number = last.Number, Header = last.Header, Total = last.Total, Text = { last.Kind } };
                    copy.Lines.AddRange(last.Lines);
                    Print(copy);
                    break;
                case "$d":
                    if (p[0] == 1)
                        DrawerOpenings++;
                    else
                        Display = fields[0];
                    break;
                case "$c":
                    Clock = new DateTime(2000 + p[0], p[1], p[2], p[3], p[4], p[5]);
                    break;
                default:
                    Reject(4);
                    break;
            }
        }

        private static decimal Number(string text)
        {
            return decimal.Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        private static string Date(int[] p, int from)
        {
            return new DateTime(2000 + p[from], p[from + 1], p[from + 2]).ToString("yyyy-MM-dd");
        }

        private void Print(PrintedDocument document)
        {
            _documents.Add(document);
            if (Folder != null)
                File.WriteAllText(Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{_documents.Count:D4}_{document.Kind}_{document.Number}.txt"), document.ToString());
        }
    }

    /// <summary>
    /// A document as the stand-in printed it
    /// </summary>
    public class PrintedDocument
    {
        public PrintedDocument(string kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// PARAGON, FAKTURA, NIEFISKALNY, KOPIA, RAPORT_DOBOWY, RAPORT_OKRESOWY, RAPORT_ZMIANY or
        /// STAWKI_PTU
        /// </summary>
        public string Kind { get; }
        public int Number { get; set; }
        /// <summary>
        /// Invoice header fields: number, recipient lines, NIP, date, payment, operator …
        /// </summary>
        public List<string> Header { get; set; } = new();
        public List<DocumentLine> Lines { get; } = new();
        public decimal Total { get; set; }
        public List<string> Text { get; set; } = new();

        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine(Number > 0 ? $"{Kind} nr {Number}" : Kind);
            foreach (string line in Header.Concat(Text))
                text.AppendLine(line);
            foreach (DocumentLine line in Lines)
                text.AppendLine($"{line.Name}  {line.Quantity} x {line.Price} = {line.Value} {line.Vat}");
            if (Lines.Count > 0)
                text.AppendLine($"SUMA {Total}");
            return text.ToString();
        }
    }

    public record DocumentLine(string Name, decimal Quantity, string Vat, decimal Price, decimal Value);
}
