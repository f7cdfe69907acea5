using System;

namespace Evrerel.Core.Models
{
    /// <summary>
    /// Identity and audit fields that update mode carries over from the stored record.
    /// </summary>
    public interface BaseTable
    {
        string Id { get; set; }
        DateTimeOffset CreateTime { get; set; }
        string CreateUser { get; set; }
        DateTimeOffset? UpdateTime { get; set; }
        string UpdateUser { get; set; }
    }
}
