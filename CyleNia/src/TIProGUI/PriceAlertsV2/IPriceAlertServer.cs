/*
 * Describes a price alert server: connection and demo flags, an alert limit, listing, sending and
 * deleting alerts, polling, and a message event carrying two strings.
 */
using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public interface IPriceAlertServer
    {
        bool Connected { get; }
        bool IsDemo { get; }

        int MaxAlerts { get; }

        IList<LimitAlert> Alerts();

        LimitAlert OldestAlert();

        bool MayAnnounce(LimitAlert alert);

        void Send(LimitAlert alert);
        void Delete(string id);

        void Poll();

        event Action<string, string> MessageProcessed;
    }
}
