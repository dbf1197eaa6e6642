/*
 * Declares Favorite storage: lookup by id or URL, add, update, delete, and listing by an isApp
 * flag, tenant and app id.
 */
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer
{
    interface IFavoriteDB
    {
		Favorite FindFavorite(int id);
		Favorite FindFavoriteByUrl(string Url, bool isApp = false);
		bool AddFavorite(Favorite Favorite);
		bool UpdateFavorite(Favorite Favorite);
		bool DeleteFavorite(Favorite Favorite);
        bool IsExists(string url, bool isApp = false);
        IEnumerable<Favorite> GetAllFavorites(bool isApp);
        IEnumerable<Favorite> GetFavorites(bool isApp, int? tenantId, int appId);
        /// <summary>
        /// Returns a nullable id, the same type GetFavorites takes as tenantId.
        /// </summary>
        int? GetTenantId(int id);
    }
}
