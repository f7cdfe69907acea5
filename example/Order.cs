/*
 * An order row that the example app imports and exports. It carries the BaseTable identity and
 * audit fields, and IStatusForm's Status, which update imports check.
 */
using System;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService.Example
{
    public class Order : BaseTable, IStatusForm
    {
        /// <summary>
        /// Defaults to a fresh GUID string, so each new order has its key before it is saved.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTimeOffset CreateTime { get; set; }
        public string CreateUser { get; set; }
        public DateTimeOffset? UpdateTime { get; set; }
        public string UpdateUser { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
        public double? Price { get; set; }
        public DateTime OrderDate { get; set; }
        public DocumentStatus Status { get; set; }
    }
}
