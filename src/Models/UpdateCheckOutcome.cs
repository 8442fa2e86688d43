/*
 * Outcome of an update check; UpToDate is the implicit zero value.
 */
namespace HDDAlert.Models;

internal enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    Failed
}
