using System;

namespace CyleNia.ZenbeLio
{
	/// <summary>
	/// Owns one connection and shares it among all managers; disposing closes that connection.
	/// </summary>
	public class ConnectionMaster : IDisposable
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
		public ConnectionBase ConnectionBase { get { return _connectionLifeCycle; } }


		public ConnectionMaster()
		{
			_connectionLifeCycle = new ConnectionLifeCycle();
			LoginManager = new LoginManager(_connectionLifeCycle);
			PingManager = new PingManager(_connectionLifeCycle);
			// SendManager must exist before the list, image-cache and company-profile managers,
			// which are built on it.
			SendManager = new SendManager(_connectionLifeCycle);
			ListManager = new ListManager(_connectionLifeCycle, SendManager);
			// Needs LoginManager, so it is created after it.
			StreamingAlertsManager = new StreamingAlertsManager(_connectionLifeCycle, LoginManager);
			HistoryManager = new HistoryManager(_connectionLifeCycle);
			TopListManager = new TopListManager(_connectionLifeCycle);
			OddsMakerManager = new OddsMakerManager(_connectionLifeCycle);
			ImageCacheManager = new ImageCacheManager(SendManager);
			CompanyProfileManager = new CompanyProfileManager(SendManager);
		}

		public void Dispose()
		{
			if (_connectionLifeCycle != null)
				_connectionLifeCycle.Dispose();
		}

		/// <summary>
		/// Finalization is never suppressed, so this runs Dispose again even after an explicit
		/// call.
		/// </summary>
		~ConnectionMaster()
		{
			Dispose();
		}
	}
}
