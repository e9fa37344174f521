namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// The operation a bank token is asked for; each has its own scope and its own cached token.
    /// </summary>
    public enum TokenType
    {
        Create,
        Status,
        Revoke,
        Cancel,
        CreatePayload
    }
}
