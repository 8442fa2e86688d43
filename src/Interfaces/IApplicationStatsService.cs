/*
 * Declares an asynchronous, cancellable call that reports the application has started.
 */
namespace HDDAlert.Interfaces;

public interface IApplicationStatsService
{
    Task ReportStartupAsync(CancellationToken cancellationToken = default);
}
