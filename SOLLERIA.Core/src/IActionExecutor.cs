/*
 * Declares the asynchronous contract that carries out one action step for a live event.
 */
namespace SOLLERIA.Core;

public interface IActionExecutor
{
    /// <summary>Performs one action step.</summary>
    Task ExecuteAsync(ActionStep step, LiveEvent context, CancellationToken cancellationToken);
}
