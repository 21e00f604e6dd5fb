namespace EvvoTia
{
    /// <summary>
    /// Helpers of the Money Machine that MoneyMachineSessionClass imports with "using static".
    /// The session pieces in the build use none of them, so the class is empty.
    /// </summary>
    public static class MoneyMachineExtensionClass
    {
    }
}
