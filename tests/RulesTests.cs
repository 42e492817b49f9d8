/*
 * Checks that Validator reports the first missing config item, in the order null config, empty
 * config, address, port, labels, by returning the shared Errors instances. Also checks that
 * Job.GetDataToShow turns characters into display codes.
 */
using common_agent;
using Xunit;

namespace PTLConnector.Tests
{
    public class RulesTests
    {
        private static Errors Validate(string json)
        {
            return Validator.ValidateConfiguration(Device.Config(json));
        }

        [Fact]
        public void ValidatorNamesTheFirstMissingItem()
        {
            Assert.Same(Constants.ErrConfigNotFound, Validator.ValidateConfiguration(null));
            // A Config with no Value counts as empty, the same as "{}".
            Assert.Same(Constants.ErrConfigEmpty, Validator.ValidateConfiguration(new Gateway.Config()));
            Assert.Same(Constants.ErrConfigEmpty, Validate("{}"));
            Assert.Same(Defaults.ErrAddressKeyNotFound, Validate("{\"port\": 4001, \"labels\": []}"));
            Assert.Same(Defaults.ErrPortKeyNotFound, Validate("{\"address\": \"127.0.0.1\", \"labels\": []}"));
            Assert.Same(Defaults.ErrLabelsKeyNotFound, Validate("{\"address\": \"127.0.0.1\", \"port\": 4001}"));
            Assert.Null(Validate("{\"address\": \"127.0.0.1\", \"port\": 4001, \"labels\": []}"));
        }

        [Fact]
        public void DataToShowMapsLookAlikesAndPadsUnknownAndMissing()
        {
            Job job = new Job { DataToShow = new[] { "G", "g", "O", "r", "?" } };

            // "G" gives 6, "g" gives 9, "O" gives 0 and "r" gives 16, while both "?" and the
            // missing sixth character give 19.
            Assert.Equal(new byte[] { 6, 9, 0, 16, 19, 19 }, job.GetDataToShow());
        }
    }
}
