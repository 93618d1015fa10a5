// Stands in for the sign-in service and the maker's servers (Gateway, HotelOnline, IxtaTra,
// update package) that the ApplicationCommon clients call; see StandInServer.cs.
// Usage: ServerStandIn [--port 5080] [--data <data file>]
namespace ServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            string dataFile = StandInServer.DefaultDataFile;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    dataFile = args[i + 1];
            }

            var app = StandInServer.StartApplication(port, dataFile);
            Console.WriteLine("Server stand-in at " + StandInServer.Address(app) + " with " + Path.GetFullPath(dataFile));
            app.WaitForShutdown();
        }
    }
}
