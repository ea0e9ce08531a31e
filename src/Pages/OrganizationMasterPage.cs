/*
 * Lets a user create company, branch and department master records through three form cards, with
 * existing departments listed below them. Each save handler validates its inputs, saves through
 * the shared API client, logs the activity, clears its text boxes and reruns RefreshAsync.
 * RefreshAsync reloads organization data through the API and re-feeds the three searchable
 * selectors from AppData's Companies and Branches, so newly saved records appear in the pickers.
 * OnAppearing checks the OrgMasters permission before any reload. RefreshSilentlyAsync offers the
 * same reload without alerts.
 */
using Microsoft.Maui.ApplicationModel;

namespace VEHICLELOGAPP;

public sealed class OrganizationMasterPage : ContentPage, ISilentRefreshPage
{
    private readonly Entry _companyName = UiKit.Entry("Company name");
    private readonly Entry _companyAddress = UiKit.Entry("Company address");
    private readonly SearchableSelector<Company> _branchCompany = new("Search company", false);
    private readonly Entry _branchName = UiKit.Entry("Branch name");
    private readonly Entry _branchAddress = UiKit.Entry("Branch address");
    private readonly SearchableSelector<Company> _departmentCompany = new("Search company", false);
    private readonly SearchableSelector<Branch> _departmentBranch = new("Search branch", false);
    private readonly Entry _departmentName = UiKit.Entry("Department name");

    public OrganizationMasterPage()
    {
        Title = "Organization Masters";

        UiKit.EnforceUppercase(_companyName, _companyAddress, _branchName, _branchAddress, _departmentName);

        var saveCompany = UiKit.PrimaryButton("Save Company");
        saveCompany.Clicked += OnSaveCompanyClicked;

        var saveBranch = UiKit.PrimaryButton("Save Branch");
        saveBranch.Clicked += OnSaveBranchClicked;

        var saveDepartment = UiKit.PrimaryButton("Save Department");
        saveDepartment.Clicked += OnSaveDepartmentClicked;

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("Organization Masters", "Create company, branch, and department masters.")
        });

        var stack = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Company Master"),
                _companyName,
                _companyAddress,
                saveCompany
            }
        }));

        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Branch Master"),
                _branchCompany,
                _branchName,
                _branchAddress,
                saveBranch
            }
        }));

        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Department Master"),
                _departmentCompany,
                _departmentBranch,
                _departmentName,
                saveDepartment
            }
        }));

        stack.Children.Add(UiKit.Card(BuildDepartmentList()));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Without permission the page alerts and navigates back to MainPage. It returns before any
        // API call, so the selectors are never filled.
        if (!AppSession.Can("OrgMasters"))
        {
            await UiKit.AlertAsync(this, "Access denied", "You do not have permission for organization masters.", "OK");
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await RefreshSilentlyAsync();
    }

    public async Task RefreshSilentlyAsync()
    {
        // Errors are swallowed on this path, so a background reload never interrupts the user with
        // an alert.
        await RefreshAsync(showErrors: false);
    }

    private CollectionView BuildDepartmentList()
    {
        return new CollectionView
        {
            ItemsSource = AppData.Departments,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var title = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
                title.SetBinding(Label.TextProperty, nameof(Department.DepartmentName));
                var company = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                // The format wraps the bound value, so CompanyName "X" shows as "Company: X". The
                // branch label below works the same way.
                company.SetBinding(Label.TextProperty, new Binding(nameof(Department.CompanyName), stringFormat: "Company: {0}"));
                var branch = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                branch.SetBinding(Label.TextProperty, new Binding(nameof(Department.BranchName), stringFormat: "Branch: {0}"));
                return new VerticalStackLayout
                {
                    Padding = 8,
                    Children = { title, company, branch }
                };
            })
        };
    }

    /// <summary>
    /// The selectors are reconfigured only after the API refresh succeeds. If it fails, they keep
    /// whatever items they had before.
    /// </summary>
    private async Task RefreshAsync(bool showErrors = true)
    {
        try
        {
            await VehicleLogApiClient.Shared.RefreshOrganizationAsync();
            _branchCompany.Configure(AppData.Companies, company => company.CompanyName);
            _departmentCompany.Configure(AppData.Companies, company => company.CompanyName);
            // The company name is added to each branch label so same-named branches of different
            // companies stay apart, e.g. "MAIN - X".
            _departmentBranch.Configure(AppData.Branches, branch => branch.BranchName + " - " + branch.CompanyName);
        }
        catch (Exception ex)
        {
            if (showErrors)
            {
                await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
            }
        }
    }

    private async void OnSaveCompanyClicked(object? sender, EventArgs e)
    {
        // Only the name is required. A null address is sent as an empty string, and the status is
        // always "Active".
        if (string.IsNullOrWhiteSpace(_companyName.Text))
        {
            await UiKit.AlertAsync(this, "Missing company", "Company name is required.", "OK");
            return;
        }

        try
        {
            await VehicleLogApiClient.Shared.SaveCompanyAsync(_companyName.Text.Trim(), _companyAddress.Text?.Trim() ?? "", "Active");
            // The trimmed name is read again here, before the boxes are cleared on the next lines.
            // Clearing first would log an empty value.
            await VehicleLogApiClient.Shared.LogActivityAsync("Organization Masters", "Created Company", "Company", null, _companyName.Text.Trim());
            // The boxes are cleared only after both the save and the log call succeed. On any
            // exception the user's input stays in place.
            _companyName.Text = "";
            _companyAddress.Text = "";
            // The reload after a save shows errors, so the user learns if the new record could not
            // be re-fetched.
            await RefreshAsync(showErrors: true);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Save failed", ex.Message, "OK");
        }
    }

    private async void OnSaveBranchClicked(object? sender, EventArgs e)
    {
        var company = _branchCompany.SelectedItem;
        // A branch needs a selected company and a non-blank name. The address may be left empty.
        if (company is null || string.IsNullOrWhiteSpace(_branchName.Text))
        {
            await UiKit.AlertAsync(this, "Missing branch", "Select company and enter branch name.", "OK");
            return;
        }

        try
        {
            await VehicleLogApiClient.Shared.SaveBranchAsync(company, _branchName.Text.Trim(), _branchAddress.Text?.Trim() ?? "", "Active");
            await VehicleLogApiClient.Shared.LogActivityAsync("Organization Masters", "Created Branch", "Branch", null, $"{company.CompanyName} / {_branchName.Text.Trim()}");
            _branchName.Text = "";
            _branchAddress.Text = "";
            await RefreshAsync(showErrors: true);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Save failed", ex.Message, "OK");
        }
    }

    private async void OnSaveDepartmentClicked(object? sender, EventArgs e)
    {
        var company = _departmentCompany.SelectedItem;
        // Only the company and the department name are checked. The branch is optional.
        if (company is null || string.IsNullOrWhiteSpace(_departmentName.Text))
        {
            await UiKit.AlertAsync(this, "Missing department", "Select company and enter department name.", "OK");
            return;
        }

        try
        {
            // The branch selection is passed as-is, null when nothing is picked. This page does
            // not narrow the branch selector to the chosen company.
            await VehicleLogApiClient.Shared.SaveDepartmentAsync(company, _departmentBranch.SelectedItem, _departmentName.Text.Trim(), "Active");
            await VehicleLogApiClient.Shared.LogActivityAsync("Organization Masters", "Created Department", "Department", null, $"{company.CompanyName} / {_departmentName.Text.Trim()}");
            // Only the name box is cleared here. The company and branch selectors are left as they
            // are.
            _departmentName.Text = "";
            await RefreshAsync(showErrors: true);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Save failed", ex.Message, "OK");
        }
    }
}
