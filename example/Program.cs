/*
 * Reads a gateway config from the JSON file named by args[0], starts an Agent with it, and quits
 * with the message if Start returns an error. After a successful start it prints job-completed and
 * label-error events. It then runs each standard-input line as an action with JSON parameters,
 * printing "ok" or the error text, and disconnects when input ends.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using common_agent;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using PTLConnector;

namespace Example
{
    /// <summary>
    /// The host's part: starts the velvoro.ptl agent from a JSON config, then runs each line
    /// "&lt;action&gt; &lt;JSON parameters&gt;" read from standard input.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            Gateway.Config config = new Gateway.Config { Value = JsonParser.Default.Parse<Struct>(File.ReadAllText(args[0])) };
            Agent agent = new Agent();
            Errors errors = await agent.Start(config, LogLevel.Debug);
            if (errors != null)
            {
                Console.WriteLine("error: " + errors.Message);
                return;
            }

            // Handlers can be attached only here, after Start, because Agent sets Connector inside
            // Start.
            agent.Connector.JobCompletedEvent += jobs => jobs.ForEach(job =>
                Console.WriteLine($"job completed: label {job.BaseLabelAddressStr}, order {job.JobOrder}, count {job.MaterialCount}"));
            agent.Connector.LabelErrorEvent += labels => labels.ForEach(label =>
                Console.WriteLine($"label error: label {label.Name}, code {Convert.ToHexString(label.ErrorCode)}"));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only, so "turn_on_alarm {\"label\": \"00000001\"}"
                // keeps the whole JSON as parts[1]. An action with no JSON gets "{}", whose
                // missing "label" makes Execute throw, and the catch below prints that error.
                string[] parts = line.Trim().Split(' ', 2);
                if (parts[0].Length == 0)
                {
                    continue;
                }
                try
                {
                    errors = agent.Execute(parts[0], JsonParser.Default.Parse<Struct>(parts.Length > 1 ? parts[1] : "{}"));
                    Console.WriteLine(errors == null ? "ok" : errors.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            agent.Connector.Disconnect();
        }
    }
}
