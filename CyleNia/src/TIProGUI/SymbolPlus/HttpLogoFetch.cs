/*
 * Plain carriers: an HTTP status with its bytes, and a loader outcome with bytes and a staleness
 * flag.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace CyleNia.TIProGUI.SymbolPlus
{
    public sealed class LogoFetch
    {
        public int Status;
        public byte[] Bytes;
    }

    public sealed class LogoResult
    {
        public LogoOutcome Outcome;
        public byte[] Bytes;
        public bool Stale;
    }
}
