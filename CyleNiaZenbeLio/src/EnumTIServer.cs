/*
 * Callback types for a measured ping time and a received company profile.
 */
namespace CyleNia.ZenbeLio
{
    public delegate void PingUpdate(System.TimeSpan pingTime);
    public delegate void CompanyProfileReceived(CompanyProfileInfo profile);
}
