/*
 * Lets the user pick a tenant from a paged list or a search, then switches the app to that tenant
 * and opens the main view. Pages arrive through loadMoreTenants, driven by a footer button that
 * fetches the next page and is removed after the last one. Submitting a search replaces the list,
 * and collapsing the search view restarts paging from page 0. After each load, downloads of
 * missing tenant icons are chained onto one background task, and visible rows are refreshed on the
 * UI thread. One CancellationTokenSource, guarded by _lock, is shared by all loads and icon work;
 * it is cancelled and dropped on stop, destroy and tenant selection, and recreated by the next
 * load, so results arriving after a cancel are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android.Adapters;
using GaldaLin.TouchApp.Viewer.MultiTenant;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// ParentActivity makes Up navigation in the toolbar go back to SettingsActivity.
    /// </summary>
    [Activity(ParentActivity = typeof(SettingsActivity))]
    public class ChooseTenantActivity : AppCompatActivity, MenuItemCompat.IOnActionExpandListener
    {
        const string TAG = "ChooseTenantActivity";

        /// <summary>
        /// Tail of the icon-update chain; each ScheduleUpdateIcons call appends to it, so icon
        /// passes run one after another rather than overlapping.
        /// </summary>
        Task _updateIconTask;
        TenantAdapter adapter;
        ListView lstTenantList;
        FrameLayout loader;
        global::Android.Support.V7.Widget.Toolbar _toolBar;
        TextView searchText;
        global::Android.Support.V7.Widget.SearchView _searchview;
        Button loadMore;
        /// <summary>
        /// Index of the next page to fetch, starting at 0; it rises after each page is shown and
        /// goes back to 0 when the search view collapses.
        /// </summary>
        int pageNumber;
        /// <summary>
        /// True while search results are shown; a page fetch finishing in that time is dropped so
        /// it does not mix into the results.
        /// </summary>
        bool searching = false;
        CancellationTokenSource _cancelSource;
        readonly object _lock = new object();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.MainTenantView);
            loader = FindViewById<FrameLayout>(Resource.Id.loaderOverlay);
            loader.Visibility = ViewStates.Gone;
            lstTenantList = FindViewById<ListView>(Resource.Id.listTenants);
            searchText = FindViewById<TextView>(Resource.Id.searchText);
            _toolBar = FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolBar);
            SetSupportActionBar(_toolBar);
            // Falls back to "TENANT" when the alias is null, empty or whitespace.
            SupportActionBar.Title = string.IsNullOrWhiteSpace(AppCore.CurrentAppInfo.TenantHeaderAppAlias) ? "Tenant".ToUpper() : AppCore.CurrentAppInfo.TenantHeaderAppAlias.ToUpper();
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            loadMore = new Button(this);
            adapter = new TenantAdapter(this);

            // The footer starts disabled as "Loading..." until loadMoreTenants brings in the first
            // page and enables it.
            loadMore.Text = "Loading...";
            loadMore.Enabled = false;
            lstTenantList.AddFooterView(loadMore);
            lstTenantList.Adapter = adapter;
            lstTenantList.ItemClick += TenantSelect;
            // The click starts the fetch, which runs until its first await, and then puts the
            // footer back in its disabled state; the finished fetch re-enables it.
            loadMore.Click += delegate
            {
                loadMoreTenants();
                lstTenantList.RemoveFooterView(loadMore);
                loadMore.Text = "Loading...";
                loadMore.Enabled = false;
                lstTenantList.AddFooterView(loadMore);
            };
        }

        /// <summary>
        /// The token is taken before the await, so a cancel during the fetch (stop or tenant
        /// selection) drops the page. Example: with TotalPage 3, loading page 2 raises pageNumber
        /// to 3, and 3 &gt;= 3 removes the footer for good.
        /// </summary>
        async void loadMoreTenants()
        {
            CancellationToken ctoken;
            lock (_lock)
            {
                SetupCancelSource();
                ctoken = _cancelSource.Token;
            }

            TenantPage result = await AppCore.TenantDB.fetchPageList(pageNumber);
            if (ctoken.IsCancellationRequested)
                return;
            if (searching)
                return;
            adapter.AddTenants(result.List);


            pageNumber += 1;
            loadMore.Visibility = ViewStates.Visible;
            loadMore.Text = "Load More";
            loadMore.Enabled = true;
            if (pageNumber >= result.TotalPage)
            {
                lstTenantList.RemoveFooterView(loadMore);
            }

            // Only cancellation is swallowed; AggregateException.Handle rethrows any other inner
            // error.
            try
            {
                await ScheduleUpdateIcons();
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex => ex is OperationCanceledException);
            }
        }

        /// <summary>
        /// Returns a completed task when there is no live source. Because ContinueWith runs
        /// whatever state the previous task ended in, a pass under a new token still runs after a
        /// cancelled or failed one.
        /// </summary>
        Task ScheduleUpdateIcons()
        {
            lock (_lock)
            {
                if (_cancelSource == null || _cancelSource.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }

                var ctoken = _cancelSource.Token;

                if (_updateIconTask == null)
                {
                    _updateIconTask = Task.Run(() =>
                    {
                        DoScheduleUpdateIcons(ctoken);
                    }, ctoken);
                }
                else
                {
                    _updateIconTask = _updateIconTask.ContinueWith(
                        t =>
                        {
                            DoScheduleUpdateIcons(ctoken);
                        }, ctoken
                    );
                }

                return _updateIconTask;
            }
        }

        /// <summary>
        /// Runs on a pool thread. WithCancellation stops handing out tenants once the token is
        /// cancelled, and ForAll then throws OperationCanceledException; errors from UpdateIcon
        /// come out wrapped in an AggregateException, which the callers filter.
        /// </summary>
        void DoScheduleUpdateIcons(CancellationToken cToken)
        {
            cToken.ThrowIfCancellationRequested();

            TraceLog.Debug(TAG, "Getting list of Missing Icons");
            var noIcons = AppCore.TenantDB.FindMissingIcons();
            noIcons.AsParallel().WithCancellation(cToken).ForAll(t =>
            {
                UpdateIcon(t, cToken);
            });
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.search, menu);
            IMenuItem menuItem = menu.FindItem(Resource.Id.search);
            var searchView = MenuItemCompat.GetActionView(menuItem);
            _searchview = searchView.JavaCast<global::Android.Support.V7.Widget.SearchView>();
            _searchview.QueryHint = string.Format("Search for {0}", AppCore.CurrentAppInfo.MultiTenantTitle);
            MenuItemCompat.SetOnActionExpandListener(menuItem, this);

            // searching is set and the list cleared before the query starts, so a page fetch
            // already in flight is discarded instead of being appended to the results.
            _searchview.QueryTextSubmit += (s, e) =>
              {
                  searching = true;
                  searchText.Visibility = ViewStates.Invisible;
                  adapter.ClearAllTenants();
                  loadMore.Visibility = ViewStates.Invisible;
                  searchTenants(_searchview.Query);
                  searchView.ClearFocus();
              };
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Opening search dims and disables the list; searchTenants re-enables it when results
            // arrive, and collapsing the search view re-enables it otherwise.
            if (item.ItemId == Resource.Id.search) {
                lstTenantList.Alpha = .5f;
                lstTenantList.Enabled = false;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Uses the same token capture as loadMoreTenants. With no matches it shows the message and
        /// returns, so the list stays dimmed and no icon pass is scheduled.
        /// </summary>
        async void searchTenants(string searchFilter)
        {
            CancellationToken ctoken;
            lock (_lock)
            {
                SetupCancelSource();
                ctoken = _cancelSource.Token;
            }

            var searchResults = await AppCore.TenantDB.searchTenantList(searchFilter);

            if (ctoken.IsCancellationRequested)
                return;

            adapter.AddTenants(searchResults);
            if (!searchResults.Any())
            {
                searchText.Visibility = ViewStates.Visible;
                searchText.Gravity = GravityFlags.Center;
                searchText.BringToFront();
                searchText.Text = string.Format("No records found matching {0}", searchFilter);
                return;
            }
            else
            {
                lstTenantList.Enabled = true;
                lstTenantList.Alpha = 1;
            }

            try
            {
                await ScheduleUpdateIcons();
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex => ex is OperationCanceledException);
            }
        }

        protected async override void OnStart()
        {
            base.OnStart();
            // loadMoreTenants creates the source before its first await, so SetupCancelSource here
            // finds it live, and the icon pass starts without waiting for the page.
            loadMoreTenants();
            SetupCancelSource();

            try
            {
                await ScheduleUpdateIcons();
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex => ex is OperationCanceledException);
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Cancels every pending load and icon pass; their results are discarded when they
            // complete.
            RemoveCancelSource();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            RemoveCancelSource();
            // Clearing adapter makes pending UpdateIcon callbacks return without touching the
            // views.
            lstTenantList = null;
            adapter = null;
            _toolBar = null;
            loader = null;
        }

        /// <summary>
        /// Blocks a parallel worker until one icon download finishes. A returned id of 0 refreshes
        /// nothing. adapter is checked again inside the posted action because OnDestroy can clear
        /// it before that action runs, and only a visible row triggers a refresh.
        /// </summary>
        void UpdateIcon(Tenant t, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Blocking is done on a parallel worker thread, never on the UI thread; GetResult
            // throws a cancellation as it is, not wrapped in an AggregateException.
            var id = AppCore.TenantDB.DownloadIcon(t, cancellationToken).GetAwaiter().GetResult();
            cancellationToken.ThrowIfCancellationRequested();
            if (id == 0)
                return;
            if (adapter != null)
            {
                this.RunOnUiThread(() =>
                {
                    if (adapter == null)
                        return;
                    var position = adapter.PositionForId(id);
                    if (lstTenantList.FirstVisiblePosition <= position && position <= lstTenantList.LastVisiblePosition)
                    {
                        adapter.NotifyDataSetChanged();
                    }
                }
                );
            }
        }

        /// <summary>
        /// Checks the tenant and its URL, shows the loader, cancels background work, downloads the
        /// splash image if it changed, resets push subscriptions for the chosen tenant, saves it as
        /// current and opens MainActivity.
        /// </summary>
        async void TenantSelect(object sender, AdapterView.ItemClickEventArgs e)
        {
            Tenant tenant = adapter[e.Position];

            if (tenant == null)
            {
                Toast.MakeText(this, "An error occured, try again later", ToastLength.Short).Show();
                return;
            }
            else
            {
                if(!Uri.IsWellFormedUriString(tenant.Url, UriKind.Absolute))
                {
                    Toast.MakeText(this, "Invalid link, please contact support", ToastLength.Long).Show();
                    var error = $"Tenant:{tenant.Name} ({tenant.Id}) has invalid url:{tenant.Url}";
                    TraceLog.Error(TAG, error);
                    AppCore.Analytics.SendError(error, false);
                    return;
                }
            }
            var tenantId = tenant.Id;

            loader.Visibility = ViewStates.Visible;
            lstTenantList.Enabled = false;

            // Cancelling before the splash await means no page, search or icon result is applied
            // while the switch is in progress.
            RemoveCancelSource();
            await GetSplash(tenant);

            // Subscriptions are cleared before the chosen tenant's Notify flag is turned on, so
            // the flag is set after the reset; a tenant without a settings row is left as it is.
            AppCore.TenantDB.UnsubscribeAllTenants();
            TenantSettings settings = AppCore.TenantDB.FindSettings(tenantId);
            if (settings != null && (settings.Notify == false))
            {
                settings.Notify = true;
                AppCore.TenantDB.UpdateSetting(settings);
            }

            // Not awaited: being async void, registration goes on in the background after this
            // activity finishes.
            RegisterForTenantPush();

            //save prefs last opened tenant
            PersistentLayer.Instance.Edit().PutInt("current_tenant", tenantId).Commit();

            AppCore.Analytics.SetTenant(tenant.Id);

            loader.Visibility = ViewStates.Gone;

            Intent i = new Intent(this, typeof(MainActivity));
            if (tenant != null && !string.IsNullOrEmpty(tenant.Url))
                i.PutExtra("url", tenant.Url);

            // ClearTask (with the NewTask it needs), together with Finish, means Back from the main
            // view does not return to this chooser.
            i.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
            StartActivity(i);
            Finish();
        }

        /// <summary>
        /// Downloads only when the stored splash URL is blank or differs from the tenant's; for
        /// example, a stored URL equal to t.SplashUrl skips the download. A null tenant does
        /// nothing.
        /// </summary>
        public async Task GetSplash(Tenant t)
        {
            if (t != null)
            {
                string oldSplashUrl = PersistentLayer.Instance.GetString("current_splash_url", null);
                if (String.IsNullOrWhiteSpace(oldSplashUrl) || oldSplashUrl != t.SplashUrl)
                {
                    TraceLog.Debug(TAG, "Downloading Splash {0}", t.SplashUrl);
                    await AppCore.TenantDB.DownloadSplash(t);
                }
            }
        }

        /// <summary>
        /// The refresh timeout is reset first, then RegisterAzure runs through Task.Run so it is
        /// kept off the UI thread.
        /// </summary>
        public async void RegisterForTenantPush()
        {
            AppCore.PushLogDB.ResetRefreshTimeout();
            await Task.Run(() => RegisterAsync());
        }

        void RegisterAsync()
        {
            GcmService.RegisterAzure(this, AppCore.TenantDB.NotifyList());
        }

        /// <summary>
        /// Keeps a live source, so loads running at the same time share one token, and replaces a
        /// cancelled one. Because C# lock is re-entrant, callers already holding _lock can call
        /// this, and it can call RemoveCancelSource.
        /// </summary>
        void SetupCancelSource()
        {
            lock (_lock)
            {
                if (_cancelSource != null && _cancelSource.IsCancellationRequested)
                {
                    RemoveCancelSource();
                }

                if (_cancelSource == null)
                {
                    _cancelSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary>
        /// Cancel comes before Dispose so tokens already handed out report cancellation. Setting
        /// the field to null makes the next SetupCancelSource create a fresh source.
        /// </summary>
        void RemoveCancelSource()
        {
            lock (_lock)
            {
                if (_cancelSource == null)
                    return;

                _cancelSource.Cancel();
                _cancelSource.Dispose();
                _cancelSource = null;
            }
        }

        public bool OnMenuItemActionCollapse(IMenuItem item)
        {
            lstTenantList.Alpha = 1;
            lstTenantList.Enabled = true;
            pageNumber = 0;
            searchText.Visibility = ViewStates.Invisible;
            // Cleared before loadMoreTenants below, which would otherwise drop the first page.
            searching = false;
            // The footer was taken away once the last page had loaded; paging starts over, so it
            // comes back.
            lstTenantList.RemoveFooterView(loadMore);
            lstTenantList.AddFooterView(loadMore);
            adapter.ClearAllTenants();
            adapter.addMaster();
            loadMoreTenants();
            return true;
        }

        public bool OnMenuItemActionExpand(IMenuItem item)
        {
            // Returning true lets the search view expand.
            return true;
        }

    }
}
