namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// State of a WebmoneyData record; data.json stores it as its number, so the order of the members is fixed.
    /// </summary>
    public enum OrderStatusEnum
    {
        New,
        Paid,
        Rejected,
        Returned
    }
}
