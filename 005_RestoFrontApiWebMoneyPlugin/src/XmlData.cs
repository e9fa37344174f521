/*
 * Maps the provider's XML reply, rooted at w3s.response, for XmlSerializer: a return value and
 * description, the request number, and optional invoices, generate_qr_code and token_payment
 * elements.
 */
using System.Xml.Serialization;

namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// Amount becomes the payment item's sum in OnPaymentAdded, and Orderid is the refund fallback
    /// in ReturnPayment; a missing amount element deserializes as 0.
    /// </summary>
    [XmlRoot(ElementName = "invoices")]
    public class Invoice
    {
        [XmlElement(ElementName = "invoiceid")] public string Invoiceid { get; set; }

        [XmlElement(ElementName = "state")] public int State { get; set; }

        [XmlElement(ElementName = "orderid")] public string Orderid { get; set; }

        [XmlElement(ElementName = "wmid")] public string Wmid { get; set; }

        [XmlElement(ElementName = "internalorderid")]
        public string Internalorderid { get; set; }

        [XmlElement(ElementName = "amount")] public decimal Amount { get; set; }
    }

    /// <summary>
    /// Child elements absent from a reply stay null after deserialization, which is why Pay reads
    /// TokenPayment?.Orderid with null-conditional access.
    /// </summary>
    [XmlRoot(ElementName = "w3s.response")]
    public class W3sresponse
    {
        [XmlElement(ElementName = "retval")] public string Retval { get; set; }

        [XmlElement(ElementName = "retdesc")] public string Retdesc { get; set; }

        [XmlElement(ElementName = "reqn")] public string Reqn { get; set; }

        [XmlElement(ElementName = "invoices")] public Invoice Invoices { get; set; }
        
        [XmlElement(ElementName = "generate_qr_code")] public QR QR { get; set; }
        
        [XmlElement(ElementName = "token_payment")] public TokenPayment TokenPayment { get; set; }
    }

    [XmlRoot(ElementName = "generate_qr_code")]
    public class QR
    {
        [XmlElement(ElementName = "qr")] public string Qr { get; set; }
        
        [XmlElement(ElementName = "orderid")] public string Orderid { get; set; }
    }

    [XmlRoot(ElementName = "token_payment")]
    public class TokenPayment
    {
        [XmlElement(ElementName = "invoice_id")] public string Invoiceid { get; set; }
        
        [XmlElement(ElementName = "order_id")] public string Orderid { get; set; }
    }
}
