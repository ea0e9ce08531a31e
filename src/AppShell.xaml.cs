/*
 * Guards every Shell navigation and keeps the flyout menu in step with the signed-in user's
 * permissions. OnNavigating applies its checks in order: it blocks navigation while UiKit reports
 * busy, unless GoToAppRouteAsync started it; it redirects routes the session may not open; and it
 * defers navigation until an open flyout has closed. A one-minute timer signs the user out after
 * 20 idle minutes. Logout replaces the whole shell with a fresh instance, whose constructor
 * applies the logged-out menu.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace VEHICLELOGAPP {
    public partial class AppShell : Shell {
        /// <summary>
        /// Set only while GoToAppRouteAsync awaits GoToAsync. It lets navigation the app starts
        /// itself pass the busy check that cancels taps from the user.
        /// </summary>
        private bool _allowNavigationDuringBusy;
        /// <summary>
        /// True while a deferred navigation after closing the flyout is running, so that its
        /// re-issued GoToAsync is not deferred again.
        /// </summary>
        private bool _closingFlyoutForNavigation;

        public AppShell() {
            InitializeComponent();
            Navigating += OnNavigating;
            // Runs after each completed navigation. It also clears the busy bypass and calls
            // AppSession.Touch. MainPage skips the page-open animation.
            Navigated += async (_, _) => {
                _allowNavigationDuringBusy = false;
                AppSession.Touch();
                if (CurrentPage is not MainPage) {
                    await UiKit.AnimatePageOpenAsync(CurrentPage);
                }
            };
            UiKit.BusyChanged += OnBusyChanged;
            ApplyPermissions();
            StartInactivityTimer();
            AppDataRefreshService.Start();
        }

        /// <summary>
        /// The order of the checks matters. Busy is checked first, then permission, then the
        /// flyout, so a blocked route never gets queued behind a flyout close.
        /// </summary>
        private void OnNavigating(object sender, ShellNavigatingEventArgs e) {
            if (UiKit.IsBusy && !_allowNavigationDuringBusy) {
                e.Cancel();
                return;
            }
            if (!CanNavigateTo(e.Target.Location.ToString())) {
                e.Cancel();
                // The redirect is posted to run after this handler returns, instead of starting a
                // second navigation inside it.
                MainThread.BeginInvokeOnMainThread(async () => {
                    string fallbackRoute = AppSession.CurrentUser == null ? "//LoginPage" : "//MainPage";
                    string currentLocation = CurrentState?.Location?.ToString() ?? "";
                    // Skips the redirect when the user is already there. For example, a logged-in
                    // user on "//MainPage" denied a page stays put, because the location contains
                    // "MainPage".
                    if (currentLocation.Contains(fallbackRoute.TrimStart('/'), StringComparison.OrdinalIgnoreCase)) {
                        return;
                    }
                    await GoToAppRouteAsync(fallbackRoute);
                });
                return;
            }
            // The navigation is cancelled and re-issued once the flyout is hidden. The captured
            // target is replayed through GoToAppRouteAsync, so it also bypasses the busy check.
            if (FlyoutIsPresented && !_closingFlyoutForNavigation) {
                e.Cancel();
                string target = e.Target.Location.ToString();
                _closingFlyoutForNavigation = true;
                MainThread.BeginInvokeOnMainThread(async () => {
                    try {
                        FlyoutIsPresented = false;
                        // Waits for the flyout close before navigating: 260 ms on Android, 220 ms
                        // elsewhere.
                        await Task.Delay(DeviceInfo.Platform == DevicePlatform.Android ? 260 : 220);
                        await GoToAppRouteAsync(target);
                    } finally {
                        _closingFlyoutForNavigation = false;
                    }
                });
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so the first listed name found anywhere
        /// in the location decides the result. An empty target and the login, registration and API
        /// settings routes are allowed even with no session.
        /// </summary>
        private static bool CanNavigateTo(string target) {
            if (string.IsNullOrWhiteSpace(target)) {
                return true;
            }
            if (ContainsRoute(target, "LoginPage") || ContainsRoute(target, "RegistrationPage") || ContainsRoute(target, "ApiSettingsPage")) {
                return true;
            }
            if (AppSession.CurrentUser == null) {
                return false;
            }
            if (ContainsRoute(target, "MainPage") || ContainsRoute(target, "ChangePasswordPage") || ContainsRoute(target, "LogoutPage")) {
                return true;
            }
            if (ContainsRoute(target, "AdminUserApprovalPage")) {
                return AppSession.Can("UserApproval");
            }
            if (ContainsRoute(target, "UserLogReportPage")) {
                return AppSession.Can("UserLogReport");
            }
            if (ContainsRoute(target, "OrganizationMasterPage")) {
                return AppSession.Can("OrgMasters");
            }
            if (ContainsRoute(target, "RegisterSettingsPage")) {
                return AppSession.Can("OrgMasters");
            }
            if (ContainsRoute(target, "VehicleMasterPage")) {
                return AppSession.Can("VehicleMaster");
            }
            if (ContainsRoute(target, "DriverMasterPage")) {
                return AppSession.Can("DriverMaster");
            }
            if (ContainsRoute(target, "VehicleDriverMappingPage")) {
                return AppSession.Can("VehicleMapping");
            }
            if (ContainsRoute(target, "UserVehicleAssignmentPage")) {
                return AppSession.Can("UserVehicleMap");
            }
            if (ContainsRoute(target, "VehicleLogEntryPage")) {
                return AppSession.Can("VehicleLog");
            }
            if (ContainsRoute(target, "TripLogEntryPage")) {
                return AppSession.Can("TripLog");
            }
            if (ContainsRoute(target, "TripReportPage")) {
                return AppSession.Can("TripReport");
            }
            if (ContainsRoute(target, "TripFuelReportPage")) {
                return AppSession.Can("TripFuelReport");
            }
            // Any route not listed above is allowed. VehicleWiseLogReportPage is the last one that
            // needs a permission, "Reports".
            return !ContainsRoute(target, "VehicleWiseLogReportPage") || AppSession.Can("Reports");
        }

        private static bool ContainsRoute(string target, string route) {
            return target.Contains(route, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flag is reset in finally, so a failed GoToAsync does not leave the busy bypass
        /// switched on.
        /// </summary>
        public async Task GoToAppRouteAsync(string route) {
            _allowNavigationDuringBusy = true;
            try {
                await GoToAsync(route);
            } finally {
                _allowNavigationDuringBusy = false;
            }
        }

        /// <summary>
        /// Disabling the flyout while busy stops menu taps from starting navigations that
        /// OnNavigating would cancel anyway.
        /// </summary>
        private void OnBusyChanged(bool isBusy) {
            MainThread.BeginInvokeOnMainThread(() => {
                FlyoutBehavior = isBusy ? Microsoft.Maui.FlyoutBehavior.Disabled : Microsoft.Maui.FlyoutBehavior.Flyout;
            });
        }

        /// <summary>
        /// Must be called again whenever AppSession.CurrentUser changes, as the constructor and the
        /// inactivity timer do. Its Can keys match the ones CanNavigateTo uses for each route.
        /// </summary>
        public void ApplyPermissions() {
            bool isLoggedIn = AppSession.CurrentUser != null;
            UpdateShellTitle();
            SetMenuVisible(LoginShell, !isLoggedIn);
            SetMenuVisible(RegistrationShell, !isLoggedIn);
            SetMenuVisible(ApiSettingsShell, !isLoggedIn);
            SetMenuVisible(DashboardShell, isLoggedIn);
            SetMenuVisible(ChangePasswordShell, isLoggedIn);
            SetMenuVisible(UserApprovalShell, AppSession.Can("UserApproval"));
            SetMenuVisible(UserLogReportShell, AppSession.Can("UserLogReport"));
            SetMenuVisible(OrganizationMasterShell, AppSession.Can("OrgMasters"));
            SetMenuVisible(RegisterSettingsShell, AppSession.Can("OrgMasters"));
            SetMenuVisible(VehicleMasterShell, AppSession.Can("VehicleMaster"));
            SetMenuVisible(DriverMasterShell, AppSession.Can("DriverMaster"));
            SetMenuVisible(VehicleDriverMappingShell, AppSession.Can("VehicleMapping"));
            SetMenuVisible(VehicleLogEntryShell, AppSession.Can("VehicleLog"));
            SetMenuVisible(TripLogEntryShell, AppSession.Can("TripLog"));
            SetMenuVisible(TripReportShell, AppSession.Can("TripReport"));
            SetMenuVisible(TripFuelReportShell, AppSession.Can("TripFuelReport"));
            SetMenuVisible(VehicleWiseLogReportShell, AppSession.Can("Reports"));
            SetMenuVisible(UserVehicleAssignmentShell, AppSession.Can("UserVehicleMap"));
            SetMenuVisible(LogoutShell, isLoggedIn);
        }

        private void UpdateShellTitle() {
            AppUser user = AppSession.CurrentUser;
            Title = user != null && !string.IsNullOrWhiteSpace(user.CompanyName) ? user.CompanyName : "Contoso Logistics";
        }

        /// <summary>
        /// Null items are skipped rather than passed to SetFlyoutItemIsVisible.
        /// </summary>
        private static void SetMenuVisible(BindableObject item, bool visible) {
            if (item == null) {
                return;
            }
            Shell.SetFlyoutItemIsVisible(item, visible);
        }

        private void StartInactivityTimer() {
            // Returning false stops the timer once this shell is no longer Shell.Current, for
            // example after logout swapped in a new AppShell. Otherwise it keeps ticking every
            // minute.
            Dispatcher.StartTimer(TimeSpan.FromMinutes(1), () => {
                if (!ReferenceEquals(Shell.Current, this)) {
                    return false;
                }
                // With LastActivityUtc at 10:00 UTC, the tick at or after 10:20 clears the session
                // and navigates to the login page without awaiting.
                if (AppSession.CurrentUser != null && DateTime.UtcNow - AppSession.LastActivityUtc >= TimeSpan.FromMinutes(20)) {
                    AppSession.Clear();
                    ApplyPermissions();
                    _ = GoToAppRouteAsync("//LoginPage");
                }
                return true;
            });
        }

        public async Task LogoutCurrentUserAsync(bool clearRemembered) {
            // Both values are read before AppSession.Clear wipes CurrentUser. The logout log call
            // runs without being awaited.
            int? userId = AppSession.CurrentUser?.UserId;
            string userLoginId = AppSession.CurrentUser?.UserLoginId;
            _ = LogLogoutWithoutBlockingAsync(userId, userLoginId);
            if (clearRemembered) {
                RememberedLogin.Clear();
            }
            AppSession.Clear();
            FlyoutIsPresented = false;
            Application app = Application.Current;
            // When a window exists, its page is replaced by a new AppShell. This one unsubscribes
            // from BusyChanged first, so it stops touching its flyout; its timer ends on the next
            // tick.
            if (app?.Windows.Count > 0) {
                UiKit.BusyChanged -= OnBusyChanged;
                app.Windows[0].Page = new AppShell();
                return;
            }
            // Without a window, the same shell is reused: the menu is refreshed and the app
            // navigates to login.
            ApplyPermissions();
            await GoToAppRouteAsync("//LoginPage");
        }

        /// <summary>
        /// Exceptions from the activity log are swallowed, so a failed request never surfaces from
        /// this fire-and-forget call.
        /// </summary>
        private static async Task LogLogoutWithoutBlockingAsync(int? userId, string userLoginId) {
            try {
                await VehicleLogApiClient.Shared.LogActivityAsync("Authentication", "Logout", "User", userId, userLoginId);
            } catch {
            }
        }
    }
}
