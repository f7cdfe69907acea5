/*
 * Footer functions; in the tests, sum becomes an Excel SUM formula.
 */
namespace Evrerel.Core.Models
{
    public enum ExcelFunctionType
    {
        static_value,
        sum,
        avg,
        count
    }
}
