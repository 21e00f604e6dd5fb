using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;
using CyleNia.ServerConnection;
using ServerFormats=CyleNia.MiscSupport.ServerFormats;
using System.Reflection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public static class AccountStatusHelper
    {
        /// <summary>
        /// Unlisted statuses, such as RequirePayment, fall back to the enum name.
        /// </summary>
        public static String English(this AccountStatus accountStatus)
        {
            switch (accountStatus)
            {
                case AccountStatus.AnotherUser:
                    return "Another user had logged in to this account.";
                case AccountStatus.Waiting:
                    return "Please wait.";
                case AccountStatus.BadUserName:
                    return "Bad username.  Please try again.";
                case AccountStatus.Good:
                    return "Good.";
                case AccountStatus.BadPassword:
                    return "Bad password.  Please try again.";
                default:
                    return accountStatus.ToString();
            }
        }
    }

    public class LoginManager : ILoginManager
    {/// <summary>
        /// When sent as the username, this field will give a different welcome 
        /// message and more importantly produce some simulated data.  
        /// </summary>
        public const String DEMO_USER_NAME = "DEMO";
        
        /// <summary>
        /// Allow the server to skip sending data that we've already
        /// received.  We keep a small amount of state information about what 
        /// we have received, and use that to intelligently 
        /// reconnect without getting too much duplicate data and 
        /// without missing anything. 
        /// </summary>
        /// <param name="lastAlertId">
        /// The last alert ID received in the last session.
        /// </param>
        internal void SetLastAlertId(String lastAlertId)
        {
            _lastAlertId = lastAlertId;
        }
        /// <summary>
        /// True if the current username is the demo username.  
        /// </summary>
        public bool IsDemo
        {
            get
            {
                // The check is case-sensitive; only the exact string DEMO counts as demo.
                return DEMO_USER_NAME == Username;
            }
        }

        /// <summary>
        /// Let the end user know how the login is going.  
        /// 
        /// Don't expect any particular value when we are just getting started.  
        /// </summary>
        public AccountStatus AccountStatus
        {
            get
            {
                return _accountStatus;
            }
        }

        String _lastAlertId;
        String _restartKey;
        String _sequence;
        AccountStatus _accountStatus;
        DateTime? _nextPayment;
        int _oddsMakerAvailable;
        Dictionary<string, bool> _authorizations = new Dictionary<string, bool>();

        public event AccountStatusUpdate AccountStatusUpdate;

        /// <summary> 
        /// When sent as the username, this field will give a different welcome 
        /// message and more importantly produce some simulated data.  
        /// </summary>
        public void LogInAsDemo()
        {
            Username = DEMO_USER_NAME;
        }

        /// <summary>
        /// Clearing the restart state makes the next login a fresh session, not a resume of the
        /// last one. A login is attempted only when both username and password are set.
        /// </summary>
        public void HardReset()
        {
            _lastAlertId=null;
            _restartKey=null;
            _sequence=null;
            if (null!=_username && null!=_password)
            {
                _connectionLifeCycle.Status=ConnectionLifeCycle.ConnectionStatus.Full;
            }
            else
            {
                _connectionLifeCycle.Status=ConnectionLifeCycle.ConnectionStatus.None;
            }
            _connectionLifeCycle.SoftReset();
        }

        /// <summary>
        /// The username to try logging in with
        /// </summary>
        public String Username
        {
            get
            {
                return _username;
            }
            set
            {
                // Setting the same value does nothing, so the connection is not reset needlessly.
                if ((_username!=value)) {
                    _username = value;
                    _accountStatus=AccountStatus.Waiting;
                    HardReset();
                }
            }
        }

        /// <summary>
        /// The password to try logging in with
        /// </summary>
        public String Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password!=value) {
                    _password = value;
                    _accountStatus=AccountStatus.Waiting;
                    HardReset();
                }
            }
        }

        /// <summary>
        /// Optional code you want to send along with your login.  
        /// The server can record which calls actually recieved a lagin 
        /// request.  
        /// 
        /// You should send us anything we sent you.  If you use a custom 
        /// protocol, please document the code here.  
        /// </summary>
        public String VendorId
        {
            get
            {
                return _vendorId;
            }
            set
            {
                if (_vendorId!=value) {
                    _vendorId = value;
                    // This should not normally happen...  use a new connection in 
                    // that case, not a new login.  
                    _connectionLifeCycle.SoftReset();
                }
            }
        }

        private volatile String _vendorId="";

        public void LogOut()
        {
            // Each assignment triggers its own HardReset; once both are null the status becomes
            // None.
            Username=null;
            Password=null;
        }

        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            // Logins are sent only on full connections; _serverConnection keeps the last full
            // connection otherwise.
            if (ConnectionLifeCycle.ConnectionStatus.Full!=sender.Status) {
                return;
            }
            _serverConnection=serverConnection;
            String vendorId;
            if (""==_vendorId || null==_vendorId) {
                vendorId=BASE_VENDOR_ID;
            } else {
                vendorId=BASE_VENDOR_ID+": "+_vendorId;
            }
            serverConnection.SendMessage(TalkWithServer.CreateMessage
                (
                    "command", "login",
                    "username", _username,
                    "password", _password,
                    "vendor_id", vendorId,
                    "unique_id", "C#",
                    "restart_after", _lastAlertId,
                    "restart_key", _restartKey,
                    "sequence", _sequence
                ),AccountStatusResponse, true, null);
        }

        private void SetAccountStatus(
            AccountStatus newDisposition, 
            DateTime? newNextPayment=default(DateTime?), 
            int newOddsMaker=0,
            Dictionary<string, bool> newAuthorizations=null)
        {
            newAuthorizations = newAuthorizations ?? new Dictionary<string, bool>();
            // Handlers fire only on a real change, so repeated identical replies are silent.
            if (newDisposition == _accountStatus && 
                newNextPayment == _nextPayment &&
                newOddsMaker == _oddsMakerAvailable &&
                newAuthorizations.Count == _authorizations.Count && !newAuthorizations.Except(_authorizations).Any())
            {
                return;
            }
            _accountStatus=newDisposition;
            _nextPayment=newNextPayment;
            _oddsMakerAvailable=newOddsMaker;
            _authorizations=newAuthorizations;
            AccountStatusUpdate accountStatusUpdate=AccountStatusUpdate;
            if (null!=accountStatusUpdate) {
                // Exceptions from handlers are swallowed so they cannot stop the reply processing.
                try {
                    accountStatusUpdate(this, new AccountStatusArgs
                    {
                        accountStatus = _accountStatus,
                        nextPayment = _nextPayment,
                        oddsmakerAvailable = _oddsMakerAvailable,
                        authorizations = _authorizations
                    });
                } catch { }
            }
        }
        
        private void CheckAccountStatus(XmlNode root)
        {
            XmlNode accountStatus = XmlHelper.Node(XmlHelper.Node(root, 0), "ACCOUNT_STATUS");
            if (null!=accountStatus)
            {
                // A missing NEXT_PAYMENT is read as 0 and passed on as time_t 0.
                DateTime? newNextPayment = ServerFormats.FromTimeT((long)XmlHelper.Property(accountStatus, "NEXT_PAYMENT", 0));
                int newOddsMaker = XmlHelper.Property(accountStatus, "ODDSMAKER", 0);
                // The paid features of the account, each an attribute named for the feature.
                Dictionary<string, bool> newAuthorizations = new Dictionary<string, bool>();
                XmlNode authorizations = XmlHelper.Node(accountStatus, "AUTHORIZATIONS");
                if (null != authorizations)
                    foreach (XmlAttribute attribute in authorizations.Attributes)
                        newAuthorizations[attribute.Name] = XmlHelper.Property(authorizations, attribute.Name, false);
                String state=XmlHelper.Property(accountStatus, "STATE", "");
                switch (state)
                {
                    case "bad username":
                        SetAccountStatus(AccountStatus.BadUserName);
                        break;
                    case "bad password":
                        SetAccountStatus(AccountStatus.BadPassword);
                        break;
                    case "require payment":
                        SetAccountStatus(AccountStatus.RequirePayment);
                        break;
                    case "another user":
                        SetAccountStatus(AccountStatus.AnotherUser);
                        break;
                    case "good":
                        SetAccountStatus(AccountStatus.Good, newNextPayment, newOddsMaker, newAuthorizations);
                        break;
                }
            }
        }

        private void CheckStartupInformation(XmlNode root)
        {
            XmlNode restart = XmlHelper.Node(XmlHelper.Node(root, 0), "RESTART");
            if (null != restart)
            {
                // Each field keeps its old value when the attribute is absent.
                _lastAlertId=XmlHelper.Property(restart, "LAST_ID", _lastAlertId);
                _restartKey=XmlHelper.Property(restart, "KEY", _restartKey);
                _sequence=XmlHelper.Property(restart, "SEQUENCE", _sequence);
                // A null key still passes this check, so confirm_login can go out with no key.
                if ("" != _lastAlertId && "" != _restartKey)
                {
                    _serverConnection.SendMessage(TalkWithServer.CreateMessage
                    (
                        "command", "confirm_login",
                        "key", _restartKey
                    ), null);
                }
            }
        }

        private void AccountStatusResponse(Byte[] body, Object unused)
        {
            XmlDocument msgs=XmlHelper.Get(body);
            if (null==msgs)
            {
                return;
            }
            // Status is updated before the restart data, so handlers see the new status first.
            CheckAccountStatus(msgs);
            CheckStartupInformation(msgs);
            XmlNode status = XmlHelper.Node(XmlHelper.Node(msgs, 0), "STATUS");
            // A permanent disconnect sets the status to None, so nothing reconnects until the
            // credentials are set again or HardReset is called.
            if ("1" == XmlHelper.Property(status, "DISCONNECT_FOR_GOOD", ""))
            {
                _connectionLifeCycle.Status=ConnectionLifeCycle.ConnectionStatus.None;
                String errorMessage=XmlHelper.Property(status, "TI-ErrorMsg", "");
                if ("" != errorMessage)
                {
                    _connectionLifeCycle.SetStatus("Message from server:  " + errorMessage, true);
                }
                else
                {
                    _connectionLifeCycle.SetStatus("Disconnected by server", true);
                }
            }
            else if ("1" == XmlHelper.Property(status, "GRACEFUL_RESTART", ""))
            {
                // Just reconnect.  
                _connectionLifeCycle.SoftReset();
            }
        }
        /// <summary>
        /// For talking to the server.  Not for use on the main thread.
        /// </summary>
        private TalkWithServer _serverConnection;

        /// <summary>
        /// The object that handles the registration of our 
        /// connection with the server.  We use this to 
        /// determine when we can set up our data.  
        /// </summary>
        private ConnectionLifeCycle _connectionLifeCycle;

        private volatile String
                _username,
                _password;

        internal LoginManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle=connectionLifeCycle;
            _connectionLifeCycle.OnConnection+=OnConnect;
        }
        
        private static readonly String BASE_VENDOR_ID=
            "C# "+Assembly.GetExecutingAssembly().GetName().Version;
        
    }
}
