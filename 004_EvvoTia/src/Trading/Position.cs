namespace EvvoTia
{
    public class Position
    {
    }
}
