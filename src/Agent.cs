/*
 * Start validates the config, builds a PtlGateway from its address and port, connects the
 * Connector and sends it the label addresses parsed from hex. Execute then maps each action name
 * to one Connector call, turning JSON parameter lists into Job lists or light numbers. Connector
 * is set only by Start, so every known action needs Start to have reached that point first.
 * Failures that the Validator or Connector report come back as Errors, with null meaning success,
 * while missing keys or bad hex in the JSON throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using common_agent;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace PTLConnector
{
    /// <summary>
    /// The velvoro.ptl agent: what the host creates for a gateway config and drives by action name.
    /// </summary>
    public class Agent
    {
        public IConnector Connector { get; private set; }

        /// <summary>
        /// Validates the config, connects to the gateway and sends it the labels, whose 8-hex-digit
        /// addresses are also the label names that actions use.
        /// </summary>
        public async Task<Errors> Start(Gateway.Config config, LogLevel level)
        {
            Errors errors = Validator.ValidateConfiguration(config);
            if (errors != null)
            {
                return errors;
            }

            var fields = config.Value.Fields;
            // The port is a JSON number cast to int, so 4001 stays 4001 and any fraction is
            // dropped.
            PtlGateway gateway = new PtlGateway(fields[Defaults.AddressKey].StringValue, (int)fields[Defaults.PortKey].NumberValue);
            // Set before Connect, so Connector is non-null even when Start returns a connect
            // error.
            Connector = new Connector(gateway, level);
            errors = await Connector.Connect();
            if (errors != null)
            {
                return errors;
            }

            // Each label string becomes its bytes, so "00000001" gives 00 00 00 01. A string that
            // is not even-length hex makes Convert.FromHexString throw.
            List<PtlLabel> labels = fields[Defaults.LabelsKey].ListValue.Values
                .Select(address => new PtlLabel { Address = Convert.FromHexString(address.StringValue) })
                .ToList();
            return Connector.InitLabel(labels);
        }

        /// <summary>
        /// Runs one of the host's actions on the label that parameters["label"] names.
        /// </summary>
        public Errors Execute(string action, Struct parameters)
        {
            // Read before the switch, so even an unknown action needs a "label" key. A missing key
            // throws rather than returning Errors.
            string label = parameters.Fields[Defaults.LabelKey].StringValue;
            switch (action)
            {
                case Defaults.AddJobActionKey:
                    // Both numbers are cast to int, so job 2 with count 300 becomes JobOrder 2 and
                    // MaterialCount 300. All items go to the Connector in one list.
                    return Connector.SetMaterial(label, Items(parameters, Defaults.JobsKey).Select(item => new Job
                    {
                        JobOrder = (int)item.Fields[Defaults.JobKey].NumberValue,
                        MaterialCount = (int)item.Fields[Defaults.CountKey].NumberValue
                    }).ToList());
                case Defaults.AddDisplayActionKey:
                    // The page goes into JobOrder, and the text is split into one-character
                    // strings, so "12AB" gives "1", "2", "A" and "B".
                    return Connector.ShowControl(label, Items(parameters, Defaults.DisplaysKey).Select(item => new Job
                    {
                        JobOrder = (int)item.Fields[Defaults.PageKey].NumberValue,
                        DataToShow = item.Fields[Defaults.TextKey].StringValue.Select(c => c.ToString()).ToArray()
                    }).ToList());
                case Defaults.TurnOnAlarmActionKey:
                    return Connector.AlarmControl(label, 1);
                case Defaults.TurnOffAlarmActionKey:
                    return Connector.AlarmControl(label, 0);
                case Defaults.TurnOnLedsActionKey:
                    return LedControl(label, parameters, 1);
                case Defaults.TurnOffLedsActionKey:
                    return LedControl(label, parameters, 0);
                case Defaults.BlinkLedsActionKey:
                    return LedControl(label, parameters, 2);
                default:
                    return new Errors("unknown action: " + action);
            }
        }

        private static IEnumerable<Struct> Items(Struct parameters, string key)
        {
            return parameters.Fields[key].ListValue.Values.Select(item => item.StructValue);
        }

        /// <summary>
        /// Sets each light in parameters["leds"] to the status: 1 on, 0 off, 2 blinking.
        /// </summary>
        private Errors LedControl(string label, Struct parameters, int status)
        {
            // Lights are sent one by one, and the first error stops the loop, so earlier lights
            // keep their new status. An empty list returns null without any call.
            foreach (Value light in parameters.Fields[Defaults.LedsKey].ListValue.Values)
            {
                Errors errors = Connector.LedControl(label, (int)light.NumberValue, status);
                if (errors != null)
                {
                    return errors;
                }
            }
            return null;
        }
    }
}
