/*
 * Holds an optional Order value that a config entry can carry.
 */
namespace Vendetta
{
    // Read by the configuration manager by reflection.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
