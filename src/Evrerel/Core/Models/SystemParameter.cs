/*
 * Entity with only an Id, held as a set by both contexts.
 */
namespace Evrerel.Core.Models
{
    public class SystemParameter
    {
        public string Id { get; set; }
    }
}
