using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
}
