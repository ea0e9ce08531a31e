/*
 * Drives the administrator's user-approval screen and checks each action against the stored user
 * record. Each test creates its own user with a fresh id, signs in and opens
 * AdminUserApprovalPage. It then acts on that user's card, which Card picks out of the list by its
 * "User ID: " label. The first test takes one user through approve, a reload that drops unsaved
 * edits, an update, a disapproval and a delete. The second signs in as a SubAdmin holding only
 * UserApproval and checks that permissions it cannot see survive its approval.
 */
using VehicleLogApi;

namespace VehicleLogApp.Tests;

public sealed class ApprovalTests(AppFixture app) : AccountTest(app)
{
    /// <summary>The card of a user in the approval list.</summary>
    private static View Card(string loginId) => Ui.Run(() =>
        OnScreen().OfType<CollectionView>().SelectMany(list => list.ItemViews)
            .First(item => Ui.Walk(item).OfType<Label>().Any(label => label.Text == "User ID: " + loginId)));

    /// <summary>
    /// Scopes the button search to one user's card, so "Approve" or "Delete" acts on that user and
    /// not on the first such button in the list; First throws if the card has no such button.
    /// </summary>
    private static void TapOn(string loginId, string button) =>
        Ui.Tap(Ui.Run(() => Ui.Visible(Card(loginId)).OfType<Button>().First(b => b.Text == button)));

    /// <summary>
    /// The match accepts every DatePicker, so whichever one Find returns is treated as the expiry
    /// date.
    /// </summary>
    private static DatePicker Expiry => Find<DatePicker>(_ => true, "expiry date");

    [Fact]
    public void Job10_user_approval_loads_approves_updates_disapproves_and_deletes_a_user()
    {
        var id = NewId("ap");
        // The user is created unapproved, so it waits in the approval list; the company is posted
        // straight to the API so it can be picked by name.
        NewUser(id, "", approve: false);
        var company = Post<CompanyDto>("/api/companies", new { companyName = "Co " + id, address = "", status = "Active" });
        SignInAdmin();
        Go("AdminUserApprovalPage");

        // Tapping the eye button must put a "Password: " label on the card before any access is
        // set.
        TapOn(id, "👁");
        Assert.True(Ui.Run(() => Ui.Walk(Card(id)).OfType<Label>().Any(l => l.Text == "Password: " + Pw)));

        // Compared later by date only, since the stored expiry is read through .Date.
        var expiry = DateTime.Today.AddMonths(3);
        Choose("Search role", "Viewer");
        Choose("Search company", company.CompanyName);
        Ui.Check(Box("Vehicle master"), true);
        Ui.Check(Box("Trip log"), true);
        Ui.SetDate(Expiry, expiry);
        TapOn(id, "Approve");
        Assert.Equal("Approved", Answer().Title);
        // The stored permissions form one comma string, with VehicleMaster before TripLog for the
        // two boxes ticked.
        var user = User(id)!;
        Assert.Equal((true, true, "Viewer", company.CompanyId, expiry, "VehicleMaster,TripLog"),
            (user.IsApproved, user.IsActive, user.RoleName, user.CompanyId, user.ExpiryDate?.Date, user.PermissionCsv));

        // These edits are never saved, so Load must reset role, company, expiry and boxes from the
        // stored user: Viewer, the company and the three-month expiry, not Operator or two years
        // ahead.
        Choose("Search role", "Operator");
        Ui.Check(Box("Vehicle master"), false);
        Ui.SetDate(Expiry, DateTime.Today.AddYears(2));
        TapOn(id, "Load");
        Assert.Equal(("Viewer", company.CompanyName, expiry), (Text(Entry("Search role")), Text(Entry("Search company")), Ui.Run(() => Expiry.Date)));
        Assert.True(IsChecked("Vehicle master") && IsChecked("Trip log") && !IsChecked("Driver master"));

        // DriverMaster is ticked last but stored between VehicleMaster and TripLog, so the stored
        // order does not follow tick order; the user stays approved after the update.
        Ui.Check(Box("Driver master"), true);
        Tap("Update Selected Access");
        Assert.Equal("Updated", Answer().Title);
        user = User(id)!;
        Assert.Equal((true, "VehicleMaster,DriverMaster,TripLog"), (user.IsApproved, user.PermissionCsv));

        // Disapproving clears both IsApproved and IsActive.
        TapOn(id, "Disapprove");
        Assert.Equal("Disapproved", Answer().Title);
        user = User(id)!;
        Assert.False(user.IsApproved || user.IsActive);

        // Delete asks for confirmation first; answering Delete removes the user, so User returns
        // null.
        TapOn(id, "Delete");
        Assert.Equal("Delete user", Answer("Delete").Title);
        Assert.Null(User(id));
    }

    [Fact]
    public void Rule_a_sub_admin_approval_keeps_the_sensitive_permissions_it_may_not_change()
    {
        var sub = NewId("sa");
        // The SubAdmin holds only UserApproval; the target holds one ordinary permission and three
        // that the sub admin never sees.
        NewUser(sub, "UserApproval", role: "SubAdmin");
        var target = NewId("st");
        NewUser(target, "VehicleMaster,DeleteOpenTrip,UserLogReport,EditClosedTripEntries");
        SignIn(sub, Pw);
        Go("AdminUserApprovalPage");
        Assert.Contains("AdminUserApprovalPage", Route);
        // The sub admin reaches the page but sees no admin card, no boxes for sensitive
        // permissions such as Delete open trip or User approval, and no masked password label.
        Assert.False(Visible("User ID: admin"));
        Assert.False(Visible("Delete open trip") || Visible("User approval") || Visible("Password: *****"));

        // Load fills the boxes from the target's stored permissions; VehicleMaster is then removed
        // and DriverMaster added.
        TapOn(target, "Load");
        Ui.Check(Box("Vehicle master"), false);
        Ui.Check(Box("Driver master"), true);
        TapOn(target, "Approve");
        Assert.Equal("Approved", Answer().Title);
        // Sorting makes the check order-free: VehicleMaster is gone, DriverMaster is added, and
        // the three hidden permissions remain although the sub admin never saw them.
        Assert.Equal(["DeleteOpenTrip", "DriverMaster", "EditClosedTripEntries", "UserLogReport"], User(target)!.PermissionCsv.Split(',').Order());
    }
}
