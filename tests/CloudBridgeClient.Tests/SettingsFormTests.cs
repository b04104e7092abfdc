/*
 * Drives SettingsForm as a user would. A Shown handler fills in the company ID, API key and URL,
 * checks the Receipt printer and clicks Save. A timer closes any warning box so ShowDialog can
 * return. The tests then read back what SettingsStore saved, or confirm that nothing was saved.
 * The last test writes and removes the Run value through AutostartService.
 */
using CloudBridgeClient.Forms;
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;
using Microsoft.Win32;

namespace CloudBridgeClient.Tests;

/// <summary>The Settings window as the tray opens it, and the Run key it writes.</summary>
public class SettingsFormTests
{
    private const string ApiKey = "0b9e8f1c-2222-4333-8444-555566667777";

    public SettingsFormTests() => Printed.UseTestFolder();

    /// <summary>
    /// Returns every descendant control, depth first, since the inputs sit inside nested row
    /// containers.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Shows the window modally, fills it in and clicks Save; warning boxes are closed by a timer.</summary>
    private static DialogResult ShowAndSave(SettingsForm form, int companyId, string apiKey, string url)
    {
        // Every 200 ms, the timer closes each open form other than the settings window. These are
        // the warning boxes, which would otherwise block the modal loop.
        using var closeWarnings = new System.Windows.Forms.Timer { Interval = 200 };
        closeWarnings.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                box.Close();
        };
        // Filling happens on Shown so the controls exist and ShowDialog's loop is running to pump
        // the timer.
        form.Shown += (_, _) =>
        {
            var controls = All(form).ToList();
            controls.OfType<NumericUpDown>().Single().Value = companyId;
            // The inputs sit in the form's rows; the company ID box has a text box of its own.
            var inputs = controls.OfType<TextBox>().Where(t => t.Parent is not UpDownBase).ToList();
            // The API key box is the only one with UseSystemPasswordChar set, and the URL box is
            // the other remaining input.
            inputs.Single(t => t.UseSystemPasswordChar).Text = apiKey;
            inputs.Single(t => !t.UseSystemPasswordChar).Text = url;
            var printers = controls.OfType<CheckedListBox>().Single();
            printers.SetItemChecked(printers.Items.IndexOf("Receipt"), true);
            closeWarnings.Start();
            controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            // Still open: a warning kept it so.
            if (!form.IsDisposed && form.Visible) form.Close();
        };
        return form.ShowDialog();
    }

    [Fact]
    public void Save_stores_the_entries_and_the_protected_api_key()
    {
        var settings = new ClientSettings { Identifier = "form-test" };

        using var form = new SettingsForm(settings);

        // The API key comes back only through UnprotectApiKey, which shows the store holds it in
        // protected form.
        Assert.Equal(DialogResult.OK, ShowAndSave(form, 7, ApiKey, "http://127.0.0.1:5099"));
        var saved = SettingsStore.Load();
        Assert.Equal(7, saved.CompanyId);
        Assert.Equal("http://127.0.0.1:5099", saved.HubUrl);
        Assert.Equal(new[] { "Receipt" }, saved.SelectedPrinters);
        Assert.Equal(ApiKey, SettingsStore.UnprotectApiKey(saved));
    }

    [Fact]
    public void Save_refuses_a_company_id_of_zero_and_a_key_that_is_not_a_guid()
    {
        var settings = new ClientSettings { Identifier = "refused-form-test" };
        // Saving first puts a known file on disk. After each refused attempt, Load must still
        // return it unchanged.
        SettingsStore.Save(settings);

        foreach (var (companyId, apiKey) in new[] { (0, ApiKey), (7, "not-a-guid") })
        {
            using var form = new SettingsForm(settings);
            Assert.NotEqual(DialogResult.OK, ShowAndSave(form, companyId, apiKey, "http://127.0.0.1:5099"));
            // A refused Save must change neither the passed-in settings object nor the file.
            Assert.Equal(0, settings.CompanyId);
            Assert.Null(settings.ProtectedApiKey);
            Assert.Equal("refused-form-test", SettingsStore.Load().Identifier);
            Assert.Equal(0, SettingsStore.Load().CompanyId);
        }
    }

    [Fact]
    public void SetEnabled_writes_and_removes_the_run_value()
    {
        // Windows always has the Run key; Mono's registry starts without it.
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.Dispose();

        // IsEnabled is checked after each write, so the value has to be both written and removed.
        AutostartService.SetEnabled(true);
        Assert.True(AutostartService.IsEnabled());

        AutostartService.SetEnabled(false);
        Assert.False(AutostartService.IsEnabled());
    }
}
