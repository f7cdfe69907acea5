/*
 * Read-only record status; the update import refuses a Submitted row.
 */
namespace Evrerel.Core.Models
{
    public interface IStatusForm
    {
        DocumentStatus Status { get; }
    }
}
