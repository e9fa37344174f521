/*
 * Status values of stored order records; SBP marks refunded orders CANCELED.
 */
namespace Resto.Front.Api.TalviZa
{
    public enum OrderStatusEnum { NEW, PAID, CANCELED, WAITING }
}
