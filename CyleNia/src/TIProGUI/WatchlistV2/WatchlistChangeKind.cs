/*
 * Names four watchlist edits: add, remove, move and order.
 */
using System.Security.Cryptography;

namespace CyleNia.TIProGUI.WatchlistV2
{
    public enum WatchlistChangeKind
    {
        Add,
        Remove,
        Move,
        Order,
    }
}
