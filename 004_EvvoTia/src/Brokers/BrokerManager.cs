namespace EvvoTia
{
    public class BrokerManager
    {
    }
}
