using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The shape of an arm request. Size is in shares or in dollars, as Units says.</summary>
    public sealed class ArmRequest
    {
        public double Size;
        public ArmUnits Units;
        public ArmSide Side;
        public int SignalsInScope;
        public string Title = "";
        public string Account = "";
        public ArmLimits Limits = new ArmLimits();
    }

    /// <summary>The send path the arm strip talks to.</summary>
    public interface IArmSink
    {
        /// <summary>The account names the account combo box is filled from, and that Account must
        /// be one of.</summary>
        IReadOnlyList<string> Accounts { get; }

        /// <summary>Whether arming actually sends orders or only lights the strip.</summary>
        bool SendsOrders { get; }

        /// <summary>Arms the strip. Returns null on success, or the words to show the owner when
        /// the send path will not take it.</summary>
        string Arm(ArmRequest request);

        void Disarm(string title);
    }

    /// <summary>Arm with no broker: the strip lights and nothing is sent.</summary>
    public sealed class UiOnlyArmSink : IArmSink
    {
        /// <summary>
        /// Fixed account names offered when no broker is attached.
        /// </summary>
        private static readonly string[] Names = { "MM1", "MM2", "Paper", "IB Live" };

        public IReadOnlyList<string> Accounts
        {
            get { return Names; }
        }

        public bool SendsOrders
        {
            get { return false; }
        }

        public string Arm(ArmRequest request)
        {
            // Never refuses, so arming through this sink always succeeds.
            return null;
        }

        public void Disarm(string title)
        {
        }
    }

    /// <summary>The arm strip's state and the texts it shows.</summary>
    public sealed class ArmStripModel
    {
        public string Title = "";
        /// <summary>
        /// Defaults to 1000 dollars; Load also falls back to 1000 for a stored size that is NaN or
        /// not positive.
        /// </summary>
        public double Size = 1000;
        public ArmUnits Units = ArmUnits.Dollars;
        public string Account = "MM1";
        public ArmSide Side = ArmSide.Follow;
        public ArmLimits Limits = new ArmLimits();
        public bool Visible = true;

        public bool Armed { get; private set; }
        public int ArmedSignals { get; private set; }

        /// <summary>
        /// The limits are cloned so a request already handed to the sink does not change when the
        /// strip's limits are edited later.
        /// </summary>
        public ArmRequest Request(int signalsInScope)
        {
            return new ArmRequest
            {
                Title = Title,
                Size = Size,
                Units = Units,
                Account = Account,
                Side = Side,
                SignalsInScope = signalsInScope,
                Limits = Limits.Clone(),
            };
        }

        /// <summary>Arms through the sink. A refusal leaves the strip unarmed and says why.</summary>
        public string Arm(IArmSink sink, int signalsInScope)
        {
            // Armed and the signal count change only when the sink accepts the request.
            string refusal = sink.Arm(Request(signalsInScope));
            if (refusal != null)
                return refusal;
            Armed = true;
            ArmedSignals = signalsInScope;
            return null;
        }

        public void Disarm(IArmSink sink)
        {
            // The sink is told only when the strip was armed, so disarming twice sends one Disarm.
            if (Armed)
                sink.Disarm(Title);
            Armed = false;
            ArmedSignals = 0;
        }

        /// <summary>Updates the armed signal count, so the strip can say "Armed · N signals" for
        /// what is really on.</summary>
        public void Recount(int signalsInScope)
        {
            // Counts are ignored while unarmed, so ArmedSignals stays 0 until Arm succeeds.
            if (Armed)
                ArmedSignals = signalsInScope;
        }

        public static string UnitsText(ArmUnits units)
        {
            // Any value other than Dollars reads as Shares.
            return units == ArmUnits.Dollars ? "Dollars" : "Shares";
        }

        public static string SideText(ArmSide side)
        {
            switch (side)
            {
                case ArmSide.Short:
                    return "Short";
                case ArmSide.Long:
                    return "Long";
                // Follow and any unlisted side read as following the signal.
                default:
                    return "Follow signal";
            }
        }

        public string StatusText(IArmSink sink)
        {
            if (!Armed)
                return "Not armed";
            // The status must never suggest orders go out when the sink does not send them.
            return sink.SendsOrders ? "Armed · Brokerage Plus" : "Armed · not sending orders";
        }

        public string FooterText(IArmSink sink)
        {
            if (!Armed)
                return "";
            string prefix = sink.SendsOrders ? "Brokerage Plus" : "Strip only";
            return prefix + " · " + Account + " Armed · " + ArmedSignals.ToString(CultureInfo.InvariantCulture) + " signals";
        }

        /// <summary>The confirmation body, one label and value per line. The units say whether the
        /// size is money or shares.</summary>
        public List<KeyValuePair<string, string>> Summary(IArmSink sink, int signalsInScope)
        {
            return new List<KeyValuePair<string, string>>
            {
                Line("Size", Units == ArmUnits.Dollars
                    ? "$" + Size.ToString("N0", CultureInfo.InvariantCulture)
                    : Size.ToString("N0", CultureInfo.InvariantCulture) + " shares"),
                Line("Units", UnitsText(Units)),
                Line("Account", Account),
                Line("Side", SideText(Side)),
                Line("Signals in scope", signalsInScope.ToString(CultureInfo.InvariantCulture)),
                Line("Max positions", Limits.MaxPositions.ToString(CultureInfo.InvariantCulture)),
                Line("Stop", Limits.StopPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%"),
                Line("Take profit", Limits.TakeProfitPercent == null
                    ? "Off"
                    : Limits.TakeProfitPercent.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%"),
                Line("Send fills to Brokerage Plus", Limits.SendToBrokeragePlus ? "Yes" : "No"),
            };
        }

        /// <summary>The footnote under the request, said plainly in both directions: a UI-only sink
        /// must never imply orders were sent.</summary>
        public static string ConfirmNote(IArmSink sink)
        {
            return sink.SendsOrders
                ? "This will place orders through Brokerage Plus."
                : "Arms this strip only. No live broker orders are sent — the Money Machine does not take Holly’s signals yet.";
        }

        private static KeyValuePair<string, string> Line(string label, string value)
        {
            return new KeyValuePair<string, string>(label, value);
        }

        // Settings persistence: the strip fields, the visibility and the arm limits in one node.

        public void Save(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.NewNode(parent, name);
            XmlHelper.SetProperty(node, "SIZE", Size);
            XmlHelper.SetProperty(node, "UNITS", Units.ToString());
            XmlHelper.SetProperty(node, "ACCOUNT", Account);
            XmlHelper.SetProperty(node, "SIDE", Side.ToString());
            XmlHelper.SetProperty(node, "VISIBLE", Visible ? "1" : "0");
            Limits.Save(node, "LIMITS");
        }

        public void Load(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.Node(parent, name);
            // Missing values keep the current field as their default, so a partial node changes
            // only what it holds.
            Size = XmlHelper.Property(node, "SIZE", Size);
            if (double.IsNaN(Size) || Size <= 0)
                Size = 1000;
            // Unknown or misspelt enum text keeps the current value; parsing ignores case.
            Units = ParseEnum(XmlHelper.Property(node, "UNITS", Units.ToString()), Units);
            Account = XmlHelper.Property(node, "ACCOUNT", Account);
            Side = ParseEnum(XmlHelper.Property(node, "SIDE", Side.ToString()), Side);
            // Anything other than "0" counts as visible, including an absent value.
            Visible = XmlHelper.Property(node, "VISIBLE", Visible ? "1" : "0") != "0";
            Limits.Load(node, "LIMITS");
        }

        private static T ParseEnum<T>(string text, T fallback) where T : struct
        {
            T parsed;
            return Enum.TryParse(text, true, out parsed) ? parsed : fallback;
        }
    }
}
