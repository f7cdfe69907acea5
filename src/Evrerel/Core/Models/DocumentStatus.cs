/*
 * Record states; update imports refuse a stored Submitted row.
 */
namespace Evrerel.Core.Models
{
    public enum DocumentStatus
    {
        New,
        Submitted
    }
}
