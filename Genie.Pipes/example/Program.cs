using System;
using System.Threading;

namespace Genie.Pipes.Example
{
    /// <summary>
    /// Starts a PipeServer, connects a PipeClient to it and sends each command-line argument as a
    /// message; the server prints each message with its client's slot.
    /// </summary>
    public static class Program
    {
        private const string PipeName = "GeniePipesExample";

        public static void Main(string[] args)
        {
            var received = new CountdownEvent(args.Length);
            using (var server = new PipeServer(PipeName))
            {
                server.MessageReceived += (client, message) =>
                {
                    Console.WriteLine("slot {0}: {1}", client.ClientIndex, message);
                    received.Signal();
                };
                server.Start();

                using (var client = new PipeClient(PipeName, true))
                {
                    if (!client.Connect())
                    {
                        Console.WriteLine("No server named {0} runs.", PipeName);
                        return;
                    }
                    foreach (var arg in args)
                        client.SendMessage(arg);

                    // MessageReceived is raised asynchronously; wait until every message is printed.
                    received.Wait(TimeSpan.FromSeconds(10));
                }
            }
        }
    }
}
