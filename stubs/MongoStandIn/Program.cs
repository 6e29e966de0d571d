// A stand-in for a MongoDB server, for tests and the example; not a MongoDB server.
using System;
using System.Threading;

namespace MongoStandIn
{
    /// <summary>
    /// Starts the stand-in on 127.0.0.1 at the port given (0 or none: any free port) and prints it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the stand-in until the process is stopped.
        /// </summary>
        /// <param name="args">The port to listen on.</param>
        public static void Main(string[] args)
        {
            using (var server = WireServer.Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
