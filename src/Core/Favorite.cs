/*
 * Stores favourites as rows of one SQLite table. FavoriteDB creates the table when it is
 * constructed, then finds rows by id, by exact URL plus the shared-app flag, or by app and
 * optional tenant. Add, Update and Delete report true only when exactly one row was affected.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;
using SQLiteConnection = SQLite.Net.SQLiteConnection;

namespace GaldaLin.TouchApp.Viewer
{
	public class Favorite
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }
		public string Name { get; set; }
		public string Url { get; set; }
		public bool IsSharedApp { get; set; }
		public int AppId { get; set; }
		/// <summary>
		/// Null when the favourite belongs to no tenant.
		/// </summary>
		public int? TenantId { get; set; }
	}

	/// <summary>
	/// Favourites in one SQLite table. Add, Update and Delete tell whether a row changed.
	/// </summary>
	class FavoriteDB : IFavoriteDB
	{
		readonly SQLiteConnection _db;

		public FavoriteDB (SQLiteConnection db)
		{
			_db = db;
			_db.CreateTable<Favorite> ();
		}

		public Favorite FindFavorite (int id)
		{
			return _db.Find<Favorite> (id);
		}

		public Favorite FindFavoriteByUrl (string Url, bool isApp = false)
		{
			// Url is not a key, so several rows can match. FirstOrDefault returns one of them, or
			// null when none match.
			return _db.Table<Favorite> ().Where (f => f.Url == Url && f.IsSharedApp == isApp).FirstOrDefault ();
		}

		public bool AddFavorite (Favorite Favorite)
		{
			return _db.Insert (Favorite) == 1;
		}

		public bool UpdateFavorite (Favorite Favorite)
		{
			// Update and Delete locate the row by the Id primary key. An object whose Id matches
			// no row affects 0 rows and returns false.
			return _db.Update (Favorite) == 1;
		}

		public bool DeleteFavorite (Favorite Favorite)
		{
			return _db.Delete (Favorite) == 1;
		}

		public bool IsExists (string url, bool isApp = false)
		{
			return FindFavoriteByUrl (url, isApp) != null;
		}

		public IEnumerable<Favorite> GetAllFavorites (bool isApp)
		{
			return _db.Table<Favorite> ().Where (f => f.IsSharedApp == isApp).ToList ();
		}

		/// <summary>
		/// A null tenantId skips the tenant filter, so rows for every tenant and rows with no
		/// tenant are all returned. For example, GetFavorites(false, 3, 10) returns only non-shared
		/// rows of app 10 with tenant 3.
		/// </summary>
		public IEnumerable<Favorite> GetFavorites (bool isApp, int? tenantId, int appId)
		{
			var query = _db.Table<Favorite> ().Where (f => f.IsSharedApp == isApp && f.AppId == appId);
			if (tenantId.HasValue) {
				var tenant = tenantId.Value;
				// The value is copied into a plain int first, so the query compares against a
				// constant rather than a nullable.
				query = query.Where (f => f.TenantId == tenant);
			}
			return query.ToList ();
		}

		public int? GetTenantId (int id)
		{
			return FindFavorite (id)?.TenantId;
		}
	}
}
