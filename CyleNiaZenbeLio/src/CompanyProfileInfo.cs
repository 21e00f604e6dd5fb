namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One company profile from the server's get_profile reply: PROFILE @SYMBOL @COUNTRY
    /// @WEBSITE with the business summary as its text.
    /// </summary>
    public class CompanyProfileInfo
    {
        public string Symbol { get; set; }
        public string Country { get; set; }
        public string Website { get; set; }
        public string Summary { get; set; }
    }
}
