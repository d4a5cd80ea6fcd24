/*
 * Plain data holder for one connected device, with every value, including the connection time,
 * kept as a string.
 */
namespace CalroLin
{
    public class ConnectedDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string EventName { get; set; }
        public string ConnectedAt { get; set; }
    }
}
