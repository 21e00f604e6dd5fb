namespace EvvoTia
{
    public static class RobotUtils
    {
    }
}
