namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// There are server columns with a consistent format that would be repeated many times if we created a unique type for each column.
    /// </summary>
    public interface IDisplayColumn
    {
        /// <summary>
        /// Code the server uses for this column.
        /// </summary>
        string InternalCode { get; }
        string Description { get; }
    }
}
