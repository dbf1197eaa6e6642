using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaldaLin.TouchApp.PushLog;
using GaldaLin.TouchApp.Viewer.API;
using SQLiteConnection = SQLite.Net.SQLiteConnection;

namespace GaldaLin.TouchApp.Viewer
{
	interface IPushLogDB
	{
		Task RefreshDataAsync (int days);
		int GetNewLogCount ();
		Logs Get (int id);
		void Update (Logs log);
		void MarkDeleted (int id);
		IEnumerable<Logs> GetLatestDecending ();
		void ResetRefreshTimeout ();
	}

	/// <summary>
	/// Push messages in SQLite, refreshed from the server at most every few minutes unless the
	/// timeout is reset (a new message or a tenant change does that).
	/// </summary>
	class PushLogDB : IPushLogDB
	{
		const string REFRESH_KEY = "pushlog_next_refresh";
		const int REFRESH_MINUTES = 5;
		readonly SQLiteConnection _db;
		Task _refresh;

		public PushLogDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<Logs> ();
		}

		/// <summary>
		/// A refresh asked for while one runs waits for that one, unless the timeout was reset since.
		/// </summary>
		public Task RefreshDataAsync (int days)
		{
			lock (_db) {
				if (_refresh == null || _refresh.IsCompleted) {
					_refresh = Refresh (days);
				}
				return _refresh;
			}
		}

		async Task Refresh (int days)
		{
			var now = DateTime.UtcNow;
			if (PersistentLayer.Instance.GetDateTime (REFRESH_KEY, DateTime.MinValue) > now) {
				return;
			}
			PersistentLayer.Instance.Edit ().PutDateTime (REFRESH_KEY, now.AddMinutes (REFRESH_MINUTES)).Commit ();

			IEnumerable<int> tenants = null;
			if (AppCore.IsMulti) {
				var tenantDB = AppCore.TenantDB;
				tenants = tenantDB.Tenants.Select (t => t.Id).Where (id => tenantDB.FindSettings (id)?.Notify == true).ToList ();
			}
			var logs = await ANApi.FetchPushHistoryAsync (AppCore.CurrentAppInfo.AppId, tenants).ConfigureAwait (false);
			if (logs == null) {
				return;
			}
			var cutoff = now.AddDays (-days);
			// A push message can refresh while a screen does; one transaction at a time.
			lock (_db) {
				_db.RunInTransaction (() => {
					foreach (var log in logs.Where (l => l.DateSent >= cutoff)) {
						if (_db.Find<Logs> (log.Id) == null) {
							_db.Insert (log);
						}
					}
					_db.Table<Logs> ().Delete (l => l.DateSent < cutoff);
				});
			}
		}

		public void ResetRefreshTimeout ()
		{
			_refresh = null;
			PersistentLayer.Instance.Edit ().RemoveKey (REFRESH_KEY).Commit ();
		}

		public int GetNewLogCount ()
		{
			return _db.Table<Logs> ().Count (l => !l.IsRead && !l.Deleted);
		}

		public IEnumerable<Logs> GetLatestDecending ()
		{
			return _db.Table<Logs> ().Where (l => !l.Deleted).OrderByDescending (l => l.DateSent).ToList ();
		}

		public Logs Get (int id)
		{
			return _db.Find<Logs> (id);
		}

		public void Update (Logs log)
		{
			_db.Update (log);
		}

		public void MarkDeleted (int id)
		{
			var log = Get (id);
			if (log != null) {
				log.Deleted = true;
				Update (log);
			}
		}
	}
}
