/*
 * Four module values, Client, Server, WMS and MT, numbered 0 to 3 in order.
 */
namespace PrileRen
{
    public enum Module
    {
        Client,
        Server,
        WMS,
        MT
    }
}
