// Stand-in for the maker's common agent framework, which is not served: only the members that
// this connector calls.
using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    /// <summary>
    /// An error with its message; null stands for success.
    /// </summary>
    public class Errors
    {
        public Errors(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public static class Constants
    {
        public static readonly Errors ErrConfigNotFound = new Errors("config not found");
        public static readonly Errors ErrConfigEmpty = new Errors("config is empty");
    }

    public class Gateway
    {
        /// <summary>
        /// An agent's config as the host hands it in.
        /// </summary>
        public class Config
        {
            public Struct Value { get; set; }
        }
    }
}
