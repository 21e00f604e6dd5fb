/*
 * Declares a three-way direction in which Flat is zero, followed by Up, then Down.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.SymbolPlus
{
    public enum ChangeDirection { Flat, Up, Down }
}
