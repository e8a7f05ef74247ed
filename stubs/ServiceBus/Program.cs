/*
 * Command line of the Azure Service Bus stand-in written for this repo (not the real service).
 *   serve --port N                                       run the replacement until Ctrl+C
 *   send  --port N --topic T --subject S --file F        send F's bytes (application/json) with Subject S
 *   print --port N --queue Q                             print and complete every message waiting on Q
 * send and print use the real Azure.Messaging.ServiceBus client; --queue and --topic are interchangeable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;

namespace Jalnotec.Stubs.ServiceBus
{
    /// <summary>
    /// Entry point of the replacement's commands.
    /// </summary>
    public static class Program
    {
        /// <summary>Runs one command; see the file header.</summary>
        public static async Task<int> Main(string[] args)
        {
            string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            var port = int.Parse(Arg("--port") ?? "5672");
            var entity = Arg("--queue") ?? Arg("--topic") ?? string.Empty;
            var connectionString = $"Endpoint=sb://localhost:{port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;EntityPath={entity};UseDevelopmentEmulator=true";
            switch (args.Length > 0 ? args[0] : null)
            {
                case "serve":
                    await using (var replacement = ServiceBusReplacement.Start(port))
                    {
                        var stop = new TaskCompletionSource();
                        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
                        Console.WriteLine($"Service Bus replacement listening on 127.0.0.1:{replacement.Port}; Ctrl+C stops. Connection string:");
                        Console.WriteLine(replacement.ConnectionString("<entity>"));
                        await stop.Task;
                    }

                    return 0;
                case "send":
                    await using (var client = new ServiceBusClient(connectionString))
                    await using (var sender = client.CreateSender(entity))
                    {
                        await sender.SendMessageAsync(new ServiceBusMessage(File.ReadAllBytes(Arg("--file")!)) { ContentType = "application/json", Subject = Arg("--subject") });
                    }

                    Console.WriteLine($"Sent to {entity}.");
                    return 0;
                case "print":
                    await using (var client = new ServiceBusClient(connectionString))
                    await using (var receiver = client.CreateReceiver(entity))
                    {
                        while (await receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(2)) is { } message)
                        {
                            Console.WriteLine($"{message.Subject}: {message.Body}");
                            await receiver.CompleteMessageAsync(message);
                        }
                    }

                    return 0;
                default:
                    Console.Error.WriteLine("usage: serve|send|print --port N [--topic T | --queue Q] [--subject S --file F]");
                    return 2;
            }
        }
    }
}
