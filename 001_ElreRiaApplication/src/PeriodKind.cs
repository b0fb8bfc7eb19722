/*
 * Seven period choices, valued 0 to 6 in order, ending with Custom at 6.
 */
namespace ElreRia.Application;

public enum PeriodKind
{
    Today,
    Yesterday,
    Week,
    Month,
    Year,
    Last30Days,
    Custom
}
