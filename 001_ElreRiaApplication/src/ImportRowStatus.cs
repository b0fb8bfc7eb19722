/*
 * Three row outcomes; unassigned members take values 0, 1 and 2 by declaration order.
 */
namespace ElreRia.Application;

public enum ImportRowStatus
{
    Ok,
    Error,
    Duplicate
}
