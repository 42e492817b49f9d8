/*
 * Holds the string keys the agent reads from configuration fields and the action names, plus the
 * errors returned when a required configuration key is missing. Validator pairs AddressKey,
 * PortKey and LabelsKey with the three matching errors.
 */
using Microsoft.Extensions.Logging;

namespace PTLConnector
{
    public static class Defaults
    {
        public const string AgentType = "velvoro.ptl";
        public const string JobKey = "job";
        public const string CountKey = "count";
        public const string PageKey = "page";
        public const string TextKey = "text";
        public const string LabelKey = "label";
        public const string LabelsKey = "labels";
        public const string AddressKey = "address";
        public const string PortKey = "port";
        public const string AlarmKey = "alarm";
        public const string LedsKey = "leds";
        public const string JobsKey = "jobs";
        public const string DisplaysKey = "displays";
        /// <summary>
        /// Single shared instances, so every failed check for a given key returns the same Errors
        /// object.
        /// </summary>
        public static readonly common_agent.Errors ErrAddressKeyNotFound = new common_agent.Errors("PTL gateway address not found");
        public static readonly common_agent.Errors ErrPortKeyNotFound = new common_agent.Errors("PTL gateway port not found");
        public static readonly common_agent.Errors ErrLabelsKeyNotFound = new common_agent.Errors("PTL labels not found");
        public const string AddDisplayActionKey = "add_display";
        public const string AddJobActionKey = "add_job";
        public const string TurnOffAlarmActionKey = "turn_off_alarm";
        public const string TurnOnAlarmActionKey = "turn_on_alarm";
        public const string BlinkLedsActionKey = "blink_leds";
        public const string TurnOnLedsActionKey = "turn_on_leds";
        public const string TurnOffLedsActionKey = "turn_off_leds";
    }
}
