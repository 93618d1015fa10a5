// Stands in for the card reader device that CardReaderLoop reads; see CardReaderDevice.cs.
// Usage: CardReaderStandIn [port 6002] [control port 6012]
// Control port, one line per card: the card's bytes in hex are presented to the reader,
// e.g. echo 04A1B2C3D4 > /dev/tcp/127.0.0.1/6012
namespace CardReaderStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 6002;
            int controlPort = args.Length > 1 ? int.Parse(args[1]) : 6012;

            using var reader = new CardReaderDevice(port);
            reader.StartControl(controlPort);
            Console.WriteLine($"Card reader stand-in at 127.0.0.1:{reader.Port}, control port {reader.ControlPort}");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
        }
    }
}
