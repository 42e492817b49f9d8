/*
 * Checks a gateway configuration before use and returns the first problem found, in this order:
 * missing config, empty fields, then missing address, port and labels keys. Returns null when all
 * three keys are present; only their presence is checked, not their values.
 */
using common_agent;

namespace PTLConnector
{
    public static class Validator
    {
        public static Errors ValidateConfiguration(Gateway.Config config)
        {
            Errors errors = null;
            if (config == null)
            {
                errors = Constants.ErrConfigNotFound;
            }
            else if (config.Value == null || config.Value.Fields == null || config.Value.Fields.Count == 0)
            {
                errors = Constants.ErrConfigEmpty;
            }
            else if (!config.Value.Fields.ContainsKey(Defaults.AddressKey))
            {
                errors = Defaults.ErrAddressKeyNotFound;
            }
            else if (!config.Value.Fields.ContainsKey(Defaults.PortKey))
            {
                errors = Defaults.ErrPortKeyNotFound;
            }
            else if (!config.Value.Fields.ContainsKey(Defaults.LabelsKey))
            {
                errors = Defaults.ErrLabelsKeyNotFound;
            }            
            return errors;
        }
    }
}
