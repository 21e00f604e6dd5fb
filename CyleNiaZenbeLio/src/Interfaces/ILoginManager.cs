using System;

namespace CyleNia.ZenbeLio.Interfaces
{
    /// <summary>
    /// The login state of one connection. LoginManager is the implementation.
    /// </summary>
    public interface ILoginManager
    {
        string Username { get; set; }
        string Password { get; set; }
        bool IsDemo { get; }
        AccountStatus AccountStatus { get; }
        event AccountStatusUpdate AccountStatusUpdate;
        void HardReset();
    }
}
