using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.XML;
using Xunit;

namespace CyleNia.Tests.SingleStock
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class SingleStockWindowTests
    {
        /// <summary>
        /// Reads a private instance field declared on the object's runtime type. A wrong name makes
        /// GetField return null, so GetValue throws NullReferenceException.
        /// </summary>
        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // The single-stock window opened as the New menu opens it, for a symbol, asks for its
        // similar stocks a bounded number of times and then sits idle while nothing changes.
        [Fact]
        public void TheWindowForASymbolMakesABoundedNumberOfRequests()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    // Registration is skipped when an earlier test has already added the rule
                    // type, so it is never added twice.
                    if (!LayoutManager.Instance().RestoreRuleTypes.Contains("SINGLE_STOCK_WINDOW"))
                        EnhancedSingleStockDockWindow.RegisterLayout();
                    XmlDocument document = new XmlDocument();
                    XmlElement all = document.CreateElement("LAYOUT");
                    document.AppendChild(all);
                    XmlNode window = XmlHelper.NewNode(all, "WINDOW");
                    XmlHelper.SetProperty(window, LayoutManager.FORM_TYPE, "SINGLE_STOCK_WINDOW");
                    XmlHelper.SetProperty(window, "SYMBOL", "ACME");
                    LayoutManager.Instance().Restore(all, false);
                    // Single requires exactly one single-stock window to be open once Restore
                    // returns.
                    using (EnhancedSingleStockDockWindow opened = Application.OpenForms.OfType<EnhancedSingleStockDockWindow>().Single())
                    {
                        object similar = Field(opened, "_similarControl");
                        var requests = new HashSet<object>();
                        Pump.Until(() =>
                        {
                            // Each distinct token object counts as one request. A token that stays
                            // the same across pumps is added to the set only once.
                            object token = Field(similar, "_requestToken");
                            if (null != token)
                                requests.Add(token);
                            return false;
                        }, 8);
                        // Between one and three requests over the pumped span shows the control
                        // asked and then stopped, rather than asking again on every pump.
                        Assert.InRange(requests.Count, 1, 3);
                    }
                }
                finally
                {
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
        }
    }
}
