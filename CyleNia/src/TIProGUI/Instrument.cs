/*
 * Declares the callback signature that passes an instrument when its data is ready.
 */
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    public delegate void InstrumentDataReadyHandler( Instrument instrument );
}
