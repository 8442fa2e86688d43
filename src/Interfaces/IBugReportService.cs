/*
 * Declares an asynchronous, cancellable send of one bug report that returns a boolean result.
 */
using HDDAlert.Models;

namespace HDDAlert.Interfaces;

public interface IBugReportService
{
    Task<bool> SendAsync(BugReport report, CancellationToken cancellationToken = default);
}
