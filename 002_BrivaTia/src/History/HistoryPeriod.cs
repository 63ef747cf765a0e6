/*
 * AnyTime is member zero, so an unset HistoryPeriod defaults to it.
 */
namespace BrivaTia.History;

public enum HistoryPeriod
{
    AnyTime,
    Today,
    Last7Days,
    Last30Days,
}
