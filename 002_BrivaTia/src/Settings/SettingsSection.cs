/*
 * Five settings sections; General is value zero and so the default.
 */
namespace BrivaTia.Settings;

public enum SettingsSection
{
    General,
    Network,
    Transfers,
    Privacy,
    About,
}
