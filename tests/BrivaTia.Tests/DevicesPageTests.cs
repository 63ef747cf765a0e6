/*
 * A headless UI test of the devices page against the fake service. It selects a trusted device,
 * checks that its receive policy shows Default, renames it through a stubbed text prompt and
 * removes it through a stubbed confirmation, waiting each time for the list to change.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;
using static BrivaTia.Tests.PairingFlowTests;

namespace BrivaTia.Tests;

public class DevicesPageTests
{
    [Fact]
    public Task RenameAndRemoveChangeTheList() => UiThread.Run(async () =>
    {
        await using var service = Fast();
        var model = await Ready(service);
        var page = new DevicesPage(model);
        var window = new Window { Content = page };
        window.Show();
        // Reads the names from the list items' DeviceItem tags, so it checks what the page shows,
        // not the model.
        bool Listed(string name) => page.List.Items.OfType<ListBoxItem>().Any(i => i.Tag is DeviceItem d && d.Name == name);
        // Finds a detail button by its localized automation name; this is null until the detail
        // pane is built.
        Button? Command(string key) => page.Detail?.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => AutomationProperties.GetName(b) == Strings.Get(key));
        await Until(() => Listed("Office PC"));

        model.Devices.Selected = model.Devices.Trusted.First(d => d.Name == "Office PC");
        // Waiting for the rename button ensures the selected device's detail pane exists before
        // its controls are read.
        await Until(() => Command("device.rename") is not null);
        // A device that follows the settings shows Default, not Ask.
        var policy = page.Detail!.GetLogicalDescendants().OfType<ComboBox>().First(b => b.Items.OfType<ComboBoxItem>().Any(i => i.Tag is ReceivePolicy));
        Assert.Equal(ReceivePolicy.Default, (policy.SelectedItem as ComboBoxItem)?.Tag);
        TextPrompt.ForTests = (_, _) => "Den PC";
        Click(Command("device.rename")!);
        await Until(() => Listed("Den PC") && !Listed("Office PC"));

        Ask.ForTests = _ => true;
        Click(Command("device.remove")!);
        await Until(() => !Listed("Den PC"));
        Assert.DoesNotContain(service.Devices, d => d.DisplayName == "Den PC");
        // The hooks are static, so they are cleared for the tests that follow.
        TextPrompt.ForTests = null;
        Ask.ForTests = null;
        window.Close();
    });
}
