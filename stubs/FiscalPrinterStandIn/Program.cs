// Stands in for the fiscal printer that DrukarkaNovitusHDe drives; see FiscalPrinterServer.cs.
// Usage: FiscalPrinterStandIn [port 6001] [control port 6011] [documents folder]
// Control port, one line per command: "error N" puts the printer into error state N, "error 0"
// (or "ready") clears it; e.g. echo "error 3" > /dev/tcp/127.0.0.1/6011
namespace FiscalPrinterStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 6001;
            int controlPort = args.Length > 1 ? int.Parse(args[1]) : 6011;
            string folder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "FiscalPrinterStandIn");

            using var printer = new FiscalPrinterServer(port, folder);
            printer.StartControl(controlPort);
            Console.WriteLine($"Fiscal printer stand-in at 127.0.0.1:{printer.Port}, control port {printer.ControlPort}, documents in {Path.GetFullPath(folder)}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
        }
    }
}
