/*
 * Holds the task id and account name that are saved as JSON.
 */
namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin.Models
{
    class QRData
    {
        public string accountName { get; set; }
        public long taskId { get; set; }
    }
}
