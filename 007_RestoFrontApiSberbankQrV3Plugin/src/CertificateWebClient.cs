/*
 * A WebClient that adds the given X.509 certificate to every request it builds, so each call made
 * through it presents that client certificate over TLS.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class CertificateWebClient : WebClient
    {
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

        public CertificateWebClient(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            certificate = cert;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var httpWebRequest = (HttpWebRequest)base.GetWebRequest(address);
            httpWebRequest.ClientCertificates.Add(certificate);
            return httpWebRequest;
        }
    }
}
