/*
 * Disk health levels ordered by severity, with Normal as zero.
 */
namespace HDDAlert.Models;

public enum DiskStatus
{
    Normal = 0,
    Warning = 1,
    Critical = 2
}
