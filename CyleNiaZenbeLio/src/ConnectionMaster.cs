using System;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
	/// <summary>
	/// Owns one connection and shares it among all managers; disposing closes that connection.
	/// </summary>
	public class ConnectionMaster : IConnectionMaster, IDisposable
	{
		private ConnectionLifeCycle _connectionLifeCycle;

		public LoginManager LoginManager { get; private set; }
		public PingManager PingManager { get; private set; }
		public SendManager SendManager { get; private set; }
		public ListManager ListManager { get; private set; }
		public StreamingAlertsManager StreamingAlertsManager { get; private set; }
		public HistoryManager HistoryManager { get; private set; }
		public TopListManager TopListManager { get; private set; }
		public OddsMakerManager OddsMakerManager { get; private set; }
		public ImageCacheManager ImageCacheManager { get; private set; }
		public CompanyProfileManager CompanyProfileManager { get; private set; }
		public SymbolDetailsCacheManager SymbolDetailsCacheManager { get; private set; }
		public InsidersManager InsidersManager { get; private set; }
		public TraditionalAlertsManager TraditionalAlertsManager { get; private set; }
		public ConnectionBase ConnectionBase { get { return _connectionLifeCycle; } }
		ISendManager IConnectionMaster.SendManager { get { return SendManager; } }
		ILoginManager IConnectionMaster.LoginManager { get { return LoginManager; } }

		/// <summary>
		/// The first connection made in this process, the program's main one.
		/// </summary>
		public static ConnectionMaster First { get; private set; }


		/// <summary>
		/// connectionFactory makes each link to the data server (the program's start builds it
		/// from the address in the settings). Without one (a form in the designer) nothing
		/// connects.
		/// </summary>
		public ConnectionMaster(IConnectionFactory connectionFactory = null)
		{
			_connectionLifeCycle = new ConnectionLifeCycle(connectionFactory);
			LoginManager = new LoginManager(_connectionLifeCycle);
			PingManager = new PingManager(_connectionLifeCycle);
			// SendManager must exist before the list, image-cache and company-profile managers,
			// which are built on it.
			SendManager = new SendManager(_connectionLifeCycle);
			SendManager.LoginManager = LoginManager;
			ListManager = new ListManager(_connectionLifeCycle, SendManager);
			// Needs LoginManager, so it is created after it.
			StreamingAlertsManager = new StreamingAlertsManager(_connectionLifeCycle, LoginManager);
			HistoryManager = new HistoryManager(_connectionLifeCycle);
			TopListManager = new TopListManager(_connectionLifeCycle);
			OddsMakerManager = new OddsMakerManager(_connectionLifeCycle);
			ImageCacheManager = new ImageCacheManager(SendManager);
			CompanyProfileManager = new CompanyProfileManager(SendManager);
			SymbolDetailsCacheManager = new SymbolDetailsCacheManager(SendManager);
			InsidersManager = new InsidersManager(SendManager);
			TraditionalAlertsManager = new TraditionalAlertsManager(SendManager);
			lock (typeof(ConnectionMaster))
			{
				if (null == First)
					First = this;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing && _connectionLifeCycle != null)
				_connectionLifeCycle.Dispose();
		}

		/// <summary>
		/// An explicit Dispose suppresses finalization; the finalizer leaves the shared connection
		/// to the managers that may still hold it.
		/// </summary>
		~ConnectionMaster()
		{
			Dispose(false);
		}
	}
}
