/*
 * Keeps the shared list of limit alerts in GuiEnvironment in step with the server and pushes each
 * change to the open alert and chart windows. StartListening sends a listener request, and
 * LimitAlertResponse turns each reply into a type and an XML node that it raises through
 * MessageReceived. HandleMessage takes that same pair and, depending on the type, adds, updates,
 * reloads, removes or attaches performance curves, then raises MessageProcessed. GetLimitAlert
 * turns the server's flat XML attributes into a LimitAlert, and GetPrototype does the reverse,
 * building the option string used by create requests. Requests go out through the connection
 * master's SendManager, and the flex command name comes from the application configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using System.Windows.Forms;
using CyleNia.ServerConnection;

namespace CyleNia.TIProGUI.LimitAlerts
{
    /// <summary>
    /// Processor for Limit Alerts server messages.
    /// </summary>
    public class LimitAlertsManager
    {
        /// <summary>
        /// Holds the connection whose SendManager carries every request. It is set only by the
        /// constructor, so each send method assumes a non-null value was passed in.
        /// </summary>
        private CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster= null;
        /// <summary>
        /// Raised from LimitAlertResponse with the message's type attribute and the first XML node
        /// of each listener reply.
        /// </summary>
        public event LimitAlertMessageReceivedHandler MessageReceived;

        /// <summary>
        /// Raised at the end of HandleMessage for every type, except when a new alert is dropped
        /// because the list is full.
        /// </summary>
        public event LimitAlertMessageProcessedHandler MessageProcessed;

        /// <summary>
        /// Raised after a status message has rebuilt the whole list, before the chart annotations
        /// are refreshed.
        /// </summary>
        public event LimitAlertStatusProcessedHandler StatusProcessed;

        /// <summary>
        /// Handle Limit Alerts messages from the server.
        /// </summary>
        public LimitAlertsManager(CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;

        }

        /// <summary>
        /// Handle Limit Alerts messages from the server.
        /// </summary>
        public void HandleMessage(string type, XmlNode message)
        {
            // Alert and update messages are handled alike; only the flag passed to the alert forms
            // tells them apart.
            if (type == "alert" || type == "update")
            {
                LimitAlert limitAlert = GetLimitAlert(message);

                if (limitAlert != null)
                {
                    // See if it's an add or update
                    int alertIndex = GuiEnvironment.LimitAlerts.IndexOf(limitAlert);
                    // IndexOf relies on LimitAlert's own equality to match the incoming copy
                    // against a stored one; a miss means the alert is new.
                    if(alertIndex == -1)
                    {
                        // Add
                        if(GuiEnvironment.LimitAlerts.Count < GuiEnvironment.MaxLimitAlerts)
                        {
                            // A new alert is kept only while the list is below MaxLimitAlerts.
                            // Otherwise the method returns here, so no window is told and
                            // MessageProcessed is not raised.
                            GuiEnvironment.LimitAlerts.Add(limitAlert);
                        }
                        else
                            return;
                    }
                    else
                    {
                        // Update
                        GuiEnvironment.LimitAlerts[alertIndex] = limitAlert;                        
                    }

                    // Send message to alert forms
                    List<LimitAlertsForm> alertForms = Application.OpenForms.OfType<LimitAlertsForm>().Where(x => !x.IsDisposed).ToList();

                    // Every open, undisposed alerts form gets the alert. ToList takes a snapshot
                    // of OpenForms before the loop.
                    if (alertForms.Count > 0)
                    {
                        foreach (LimitAlertsForm alertForm in alertForms)
                        {
                            // The second argument is true for an alert message and false for an
                            // update.
                            alertForm.AddLimitAlert(limitAlert, (type == "alert"));
                        }
                    }

                    // Send message to chart forms
                    List<Charts> chartForms = Application.OpenForms.OfType<Charts>().Where(x => !x.IsDisposed && x.Symbol == limitAlert.Symbol).ToList();

                    // Only charts whose Symbol equals the alert's symbol get an annotation.
                    if (chartForms.Count > 0)
                    {
                        foreach (Charts chartForm in chartForms)
                        {
                            chartForm.AddOrUpdateLimitAlertAnnotation(limitAlert, true);
                        }
                    }
                }
            }
            else if (type == "status")
            {
                // The flag stays true while the list is cleared and refilled, and is reset only
                // after the loop.
                GuiEnvironment.LoadingLimitAlerts = true;
                GuiEnvironment.LimitAlerts.Clear();
                // Clearing the list also forgets which alert was marked as oldest for deletion, by
                // blanking its Id.
                GuiEnvironment.oldestLimitAlertForDeletion.Id =  "";
                XmlNode statusMsg = message;
                // COUNT says how many numbered alerts the message carries; when it is absent, the
                // default of 0 leaves the list empty.
                int alertCount = XmlHelper.Property(statusMsg, "COUNT", 0);
                if(statusMsg!=null)
                {
                    GuiEnvironment.LogMessage("[Limit Alert Status Msg] Cleared alerts and alert count from status is " + alertCount + ", outerxml=" + statusMsg.OuterXml);
                }
                else
                {
                    GuiEnvironment.LogMessage("[Limit Alert Status Msg] Cleared alerts and alert count from status is " + alertCount + ", outerxml= null");
                }
                // Indices run from 1 to COUNT inclusive and select the attributes with that
                // numeric suffix, so COUNT 3 reads SYMBOL1, SYMBOL2 and SYMBOL3.
                for(int i = 1; i <= alertCount; i++)
                {
                    LimitAlert limitAlert = GetLimitAlert(statusMsg, i);

                    // Alerts past MaxLimitAlerts are dropped without notice; with a limit of 2 and
                    // COUNT 3, the third alert is skipped.
                    if (limitAlert != null && GuiEnvironment.LimitAlerts.Count < GuiEnvironment.MaxLimitAlerts)
                    {
                        
                        GuiEnvironment.LimitAlerts.Add(limitAlert);
                        
                    }
                }
                GuiEnvironment.LoadingLimitAlerts = false;

                //after we read all the alerts on status we notify the client none are new and send a message to user to say ok
                if (StatusProcessed != null)
                {
                    // Listeners are told the reload is complete; this branch does not call the
                    // open alert forms directly.
                    StatusProcessed();
                }
                //We need to look at all the newly retrieved alerts and show them on any of the open charts
                UpdateLimitAlertAnnotations();

            }
            else if (type == "removed")
            {
            // The removed alert is rebuilt from the message only to identify it. Remove uses
            // LimitAlert equality, so an alert not in the list is left alone there but is still
            // sent to the forms.
            LimitAlert limitAlert = GetLimitAlert(message);

                if (limitAlert != null)
                {
                    GuiEnvironment.LimitAlerts.Remove(limitAlert);

                    // Send message to alert forms
                    List<LimitAlertsForm> alertForms = Application.OpenForms.OfType<LimitAlertsForm>().Where(x => !x.IsDisposed).ToList();

                    if (alertForms.Count > 0)
                    {
                        foreach (LimitAlertsForm alertForm in alertForms)
                        {
                            alertForm.RemoveLimitAlert(limitAlert);
                        }
                    }

                    // Send message to chart forms
                    List<Charts> chartForms = Application.OpenForms.OfType<Charts>().Where(x => !x.IsDisposed && x.Symbol == limitAlert.Symbol).ToList();

                    if (chartForms.Count > 0)
                    {
                        foreach (Charts chartForm in chartForms)
                        {
                            // Charts drop the annotation by Id rather than by the whole alert.
                            chartForm.RemovedLimitAlertAnnotation(limitAlert.Id);
                        }
                    }
                    // If the removed alert was the one marked as oldest for deletion, the mark is
                    // cleared so it does not point at an alert that is gone.
                    if(GuiEnvironment.oldestLimitAlertForDeletion.Id == limitAlert.Id)
                    {
                        GuiEnvironment.oldestLimitAlertForDeletion.Id = "";
                    }
                }
            }
            else if (type == "curve")
            {
                string fullArg = type;
                if (message != null)
                {
                    fullArg += message.OuterXml;
                }
                XmlNode curveMsg = message;
                // Curve messages use the same COUNT and numbered-suffix scheme as status messages,
                // but they only enrich alerts already in the list and never add or remove any.
                int alertCount = XmlHelper.Property(curveMsg, "COUNT", 0);
                if (curveMsg != null)
                {
                    GuiEnvironment.LogMessage("[Limit Alert Status Msg] Cleared alerts and alert count from status is " + alertCount + ", outerxml=" + curveMsg.OuterXml);
                }
                else
                {
                    GuiEnvironment.LogMessage("[Limit Alert Status Msg] Cleared alerts and alert count from status is " + alertCount + ", outerxml= null");
                }
                for (int i = 1; i <= alertCount; i++)
                {
                    string intradayCurveRowDataString = XmlHelper.Property(curveMsg, "INTRADAY_CURVE"+ i, "");
                    string dailyCurveRowDataString = XmlHelper.Property(curveMsg, "DAILY_CURVE" + i, "");
                    string curveID = XmlHelper.Property(curveMsg, "ID" + i, "");
                    try
                    {
                        // Alerts are matched by the ID with the same suffix. An ID missing from
                        // the message gives an empty string, which matches only alerts with an
                        // empty Id.
                        IEnumerable<LimitAlert> tempLimitAlert = GuiEnvironment.LimitAlerts.Where(x => x.Id== curveID);
                        // The curves are applied only when exactly one alert has that Id; no match
                        // or duplicate Ids leave every alert unchanged.
                        if (tempLimitAlert.Count () == 1)
                        {
                            LimitAlert limitAlert = tempLimitAlert.First();
                            if (limitAlert != null)
                            {
                                // Each curve is optional: an empty attribute keeps the previous
                                // performance data instead of clearing it.
                                if (intradayCurveRowDataString != "")
                                {
                                    Thermograph intradayPerformance = RowDataHelper.GetThermograph(intradayCurveRowDataString, 1, 1.0);
                                    limitAlert.IntradayPerformance = intradayPerformance;
                                }
                                if (dailyCurveRowDataString != "")
                                {
                                    Thermograph dailyPerformance = RowDataHelper.GetThermograph(dailyCurveRowDataString, 1, 1.0);
                                    limitAlert.DailyPerformance = dailyPerformance;
                                }
                            
                            
                            
                        }
                        }


                    }
                    catch(Exception e)
                    {
                        // An exception while applying one index is caught, so the loop goes on
                        // with the next index.
                        string message_ = e.StackTrace;
                    }
                    
                   
                }
                // Send message to alert forms
                List<LimitAlertsForm> alertForms = Application.OpenForms.OfType<LimitAlertsForm>().Where(x => !x.IsDisposed).ToList();

                if (alertForms.Count > 0)
                {
                    // After all indices, each open alerts form has UpdatePandLCharts called once,
                    // even when COUNT was 0.
                    foreach (LimitAlertsForm alertForm in alertForms)
                    {
                        alertForm.UpdatePandLCharts();
                    }
                }   
            }
            else
            {
                string fullArg = type;
                if (message != null)
                {
                    fullArg += message.OuterXml;
                }

            }

            if (MessageProcessed != null)
                MessageProcessed(type, message);
        }

        /// <summary>
        /// Update the charts for all limit alert annotations.
        /// </summary>
        private void UpdateLimitAlertAnnotations()
        {
            // Send message to chart forms
            List<Charts> chartForms = Application.OpenForms.OfType<Charts>().Where(x => !x.IsDisposed).ToList();

            // Unlike the single-alert paths, this walks every open chart and re-adds each alert
            // for that chart's symbol.
            if (chartForms.Count > 0)
            {
                foreach (Charts chartForm in chartForms)
                {
                    try
                    {
                        // The matching alerts are copied with ToList before the loop. An exception
                        // for one chart is written to the debug output, and the other charts are
                        // still processed.
                        foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.Where(x => x.Symbol == chartForm.Symbol).ToList())
                        {
                            chartForm.AddOrUpdateLimitAlertAnnotation(limitAlert, true);
                        }
                    }
                    catch(Exception e_LA)
                    {
                        System.Diagnostics.Debug.WriteLine(e_LA.StackTrace);
                    }
                }
            }
        } // UpdateLimitAlertAnnotations()

        /// <summary>
        /// Get a limit alert from a message in Limit Alerts response.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="alertNumber"></param>
        /// <returns></returns>
        private LimitAlert GetLimitAlert(XmlNode source, int? alertNumber = null)
        {
            // A null node yields null, which every caller in HandleMessage treats as nothing to
            // do.
            if (source == null)
                return null;

            // Without alertNumber the attribute names have no suffix, as in alert, update and
            // removed messages; with alertNumber 2 they become SYMBOL2, ID2 and so on.
            string number = "";
            // If it's a status message with more than 1 alert
            if (alertNumber != null)
                number = alertNumber.Value.ToString();

            LimitAlert limitAlert = new LimitAlert();
         
            limitAlert.Symbol = XmlHelper.Property(source, "SYMBOL" + number, "");
            limitAlert.Id = XmlHelper.Property(source, "ID" + number, "");
            limitAlert.ClientId = XmlHelper.Property(source, "CLIENT_ID" + number, "");
            limitAlert.Price = XmlHelper.Property(source, "PRICE" + number, 0.0);
            // Missing flags default to 1, so IS_LONG, LONG_AFTER and AFTER_HOURS are true unless
            // the message holds a value other than 1.
            limitAlert.IsLong =  (XmlHelper.Property(source, "IS_LONG" + number, 1) == 1);
            limitAlert.LongAfter = (XmlHelper.Property(source, "LONG_AFTER" + number, 1) == 1);
            limitAlert.AfterHours = (XmlHelper.Property(source, "AFTER_HOURS" + number, 1) == 1);

            // -1 marks an absent EXPIRES and leaves Expires as the new LimitAlert starts. Any
            // other value is converted from a time_t.
            int expires = XmlHelper.Property(source, "EXPIRES" + number, -1);

            if (expires != -1)
            {
                limitAlert.Expires = ServerFormats.FromTimeT(expires);
            }            

            // -1.0 likewise marks an absent INVALID_PRICE, and InvalidPrice is left unset.
            double invalidPrice = XmlHelper.Property(source, "INVALID_PRICE" + number, -1.0);

            if (invalidPrice != -1.0)
            {
                limitAlert.InvalidPrice = invalidPrice;
            }

            limitAlert.Notes = XmlHelper.Property(source, "NOTES" + number, "");
            limitAlert.MoneyMachineStrategy = XmlHelper.Property(source, "MONEY_MACHINE_STRATEGY" + number, "");

            int triggered = XmlHelper.Property(source, "TRIGGERED" + number, -1);

            if (triggered != -1)
            {
                limitAlert.Triggered = ServerFormats.FromTimeT(triggered);
            }           

            // Status falls back to WORKING when the message omits it.
            limitAlert.Status = XmlHelper.Property(source, "STATUS" + number, "WORKING");

            // CREATED and UPDATED treat 0 and negative values as absent, so Created and Updated
            // keep their initial values in that case.
            int created = XmlHelper.Property(source, "CREATED" + number, 0);
            DateTime? createdDate = null;

            if (created > 0)
            {
                createdDate = ServerFormats.FromTimeT(created);
            }

            if (createdDate != null)
            {
                limitAlert.Created = createdDate.Value;
            }

            int updated = XmlHelper.Property(source, "UPDATED" + number, 0);
            DateTime? updatedDate = null;

            if (updated > 0)
            {
                updatedDate = ServerFormats.FromTimeT(updated);
            }

            if (updatedDate != null)
            {
                limitAlert.Updated = updatedDate.Value;
            }

            return limitAlert;
        } // GetLimitAlert(XmlNode, int?)

        /// <summary>
        /// Get an alert converted to a prototype string.
        /// This is used by the CreateAlert and EditAlert commands.
        /// </summary>
        /// <param name="limitAlert"></param>
        /// <param name="addClientId"> If this is a new alert, add the client id.</param>
        /// <returns></returns>
        public static string GetPrototype(LimitAlert limitAlert, bool addClientId)
        {
            // The prototype is a space-separated list of name-value pairs, such as symbol ABC
            // price <price> is_long 1, with the optional fields appended only when set.
            string prototype = "symbol " + limitAlert.Symbol +
                " price " + ServerFormats.ToString(limitAlert.Price) +
                " is_long " + (limitAlert.IsLong ? "1" : "0");

            prototype += " long_after " + (limitAlert.LongAfter ? "1" : "0");
            prototype += " after_hours " + (limitAlert.AfterHours ? "1" : "0");

            // Invalid price, expiry and trigger time appear only when they have a value; created
            // and updated are always written.
            if (limitAlert.InvalidPrice != null)
            {
                prototype += " invalid_price " + ServerFormats.ToString(limitAlert.InvalidPrice.Value);
            }

            if (limitAlert.Expires != null)
            {
                prototype += " expires " + ServerFormats.ToTimeT(limitAlert.Expires);
            }

            if (limitAlert.Triggered != null)
            {
                prototype += " triggered " + ServerFormats.ToTimeT(limitAlert.Triggered);
            }            

            prototype += " created " + ServerFormats.ToTimeT(limitAlert.Created);
            prototype += " updated " + ServerFormats.ToTimeT(limitAlert.Updated);

            // An alert without an Id omits the id pair, while a status is written whenever it is
            // not empty.
            if (limitAlert.Id != null && limitAlert.Id != "")
            {
                prototype += " id " + limitAlert.Id;
            }

            if (limitAlert.Status != "")
            {
                prototype += " status " + limitAlert.Status;
            }

            if (addClientId)
            {
                // A fresh Guid is made on each call, so two create requests built from the same
                // LimitAlert carry different client ids.
                prototype += " client_id " + Guid.NewGuid().ToString();
            }

            string escapedNotes = TclStringEscape(limitAlert.Notes);

            // Notes and strategy are always sent, escaped and then wrapped in braces, so the text
            // a{b} goes out as {a\{b\}}.
            prototype += " notes {" + escapedNotes + "}";

            string escapedMoneyMachineStrategy = TclStringEscape(limitAlert.MoneyMachineStrategy);

            prototype += " money_machine_strategy {" + escapedMoneyMachineStrategy + "}";

            return prototype;
        } // GetPrototype(LimitAlert)

        private static string TclStringEscape(string text)
        {
            // Each brace gets a leading backslash; all other characters, backslashes included,
            // pass through unchanged.
            return text.Replace("{", "\\{").Replace("}", "\\}");
        } // TclStringEscape(string)

        /// <summary>
        /// Create a limit alert on the server.
        /// </summary>
        /// <param name="limitAlert"></param>
        public void CreateNewLimitAlert(LimitAlert limitAlert)
        {
            // Passing true gives the new alert a freshly generated client_id.
            string prototype = GetPrototype(limitAlert, true);

            // The array holds alternating names and values: command, subcommand and options.
            object[] message = new object[]
                {
                    "command" , LimitAlertsManager.GetFlexCommand() , "subcommand", "la_add_alert",
                    "options", prototype
                };

            SendLimitAlert(message);
        } // CreateNewLimitAlert(LimitAlert)

        /// <summary>
        /// Send Limit Alert request to the server.
        /// This also handles the response from the server.
        /// </summary>
        /// <param name="message"></param>
        private void SendLimitAlert(object[] message)
        {
            Dictionary<string, byte[]> request = TalkWithServer.CreateMessage(message);
            // The original array is also handed to SendMessage so that DefaultResponseHandler can
            // get it back as its second argument and resend it.
            _connectionMaster.SendManager.SendMessage(request, DefaultResponseHandler,
                false, message, null);
        } // SendLimitAlert(object[])

        /// <summary>
        /// Get the response from the server after sending limit alert creation request.
        /// If no response body arrives, this will send the message again.
        /// </summary>
        /// <param name="body"></param>
        /// <param name="message"></param>
        private void DefaultResponseHandler(byte[] body, object message)
        {
            // A null body resends the same array through SendLimitAlert, which registers this
            // handler again. A non-null body is decoded but not used further.
            if (body == null)
            {
                if(message is object[])
                {
                    SendLimitAlert(message as object[]);
                }
            }
            else
            {
                string bodyText = System.Text.Encoding.UTF8.GetString(body);
            }
        } // DefaultResponseHandler(byte[], object)

        /// <summary>
        /// Delete a limit alert on the server.
        /// </summary>
        /// <param name="id"></param>
        public void DeleteAlert(string id)
        {
            Dictionary<string, byte[]> request = TalkWithServer.CreateMessage(
                new object[] { "command", LimitAlertsManager.GetFlexCommand(), "subcommand", "la_remove_alert", "id", id });
            
                // No handler or state is given, so a delete is not resent and its reply is not
                // read here.
                _connectionMaster.SendManager.SendMessage(request, null, false, null, null);
        } // DeleteAlert(string)

        /// <summary>
        /// Start listening for alert messages and set the flag to receive all messages from the server.
        /// </summary>
        public void StartListening()
        {
            object[] message = new object[] { "command", LimitAlertsManager.GetFlexCommand(), "subcommand", "la_add_listener" };
            GuiEnvironment.LogMessage("[Limit Alerts LimitAlertResponse] Start Listening command sent to server");
            Dictionary<string, byte[]> request = TalkWithServer.CreateMessage(message);
            // Replies go to LimitAlertResponse. This call passes true as the third argument, where
            // the other sends in this class pass false.
            _connectionMaster.SendManager.SendMessage(request, LimitAlertResponse, true, null, null);
        }

        /// <summary>
        /// After sending the la_add_listener subcommand, we have to wait for a response.
        /// </summary>
        /// <param name="body"></param>
        /// <param name="clientId"></param>
        private void LimitAlertResponse(byte[] body, object clientId)
        {
            // A null body sends the listener request again and returns; StartListening then
            // registers this method once more.
            if (body == null)
            {
                StartListening();
                return;
            }
            
            string bodyText = System.Text.Encoding.UTF8.GetString(body);
            // The type is read from the first node of the parsed body and passed on with that
            // node, the same pair that HandleMessage takes.
            XmlNode message = XmlHelper.Node(XmlHelper.Get(body), 0);
            string type = XmlHelper.Property(message, "type", "");
            if (MessageReceived != null)
                MessageReceived(type, message);
        }

        /// <summary>
        /// Stop listening for alert messages and set the flag to not receive all messages from the server.
        /// </summary>
        public void StopListening()
        {
            Dictionary<string, byte[]> request = TalkWithServer.CreateMessage(
                new object[] { "command", LimitAlertsManager.GetFlexCommand(), "subcommand", "la_remove_listener" });
            
            // Like DeleteAlert, this sends without a handler, so nothing here confirms that the
            // listener was removed.
            _connectionMaster.SendManager.SendMessage(request, null,
                false, null, null);
        }

        /// <summary>
        /// This retrieves the command sent to TalkWithServer for the flex command.
        /// </summary>
        /// <returns></returns>
        public static string GetFlexCommand()
        {
            // Reads the VALUE of GUI_LIB/LIMIT_ALERTS/FLEX_COMMAND from AppConfig, with
            // limit_alert_command as the default. It is read again for every request, so a changed
            // config applies to the next send.
            return XmlHelper.Property(
                    XmlHelper.Node (
                        XmlHelper.Node(
                            XmlHelper.Node(GuiEnvironment.AppConfig, "GUI_LIB")
                            , "LIMIT_ALERTS")
                     ,"FLEX_COMMAND")
                ,"VALUE", "limit_alert_command");
        }
    }
}
