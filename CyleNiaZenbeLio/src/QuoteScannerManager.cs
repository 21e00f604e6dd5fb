/*
 * Declares the callback type for passing on a received GeneralInfo object.
 */
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    public delegate void GeneralInfoReceived(GeneralInfo sender);
}
