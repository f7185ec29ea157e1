/*
 * Loads X.509 client certificates in two ways. One is by thumbprint from the local machine's
 * TrustedPeople store, through ClientCertificateStore. The other is from a certificate file with
 * an optional password. Instances come only from GetLocator, because the constructor is private.
 * Each thumbprint lookup builds its own store object. The locator holds no resources, and Dispose
 * only sets a flag.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace EventsFeederImporter.Sdk.Delivery.Certs
{
    public class ClientCertificateLocator:IDisposable
    {
        #region "Constructors"

        public static ClientCertificateLocator GetLocator()
        {
            return new ClientCertificateLocator();
        }

        private ClientCertificateLocator()
        {

        }

        #endregion

        #region "Public methods"

        /// <summary>
        /// Returns null when the thumbprint is null, empty or whitespace, or when no valid
        /// certificate has that thumbprint.
        /// </summary>
        public X509Certificate2 Get509Certificate2(string ClientCertificateThumbprint)
        {
            var certStore = ClientCertificateStore.GetStore(StoreLocation.LocalMachine);
            return certStore.GetClientCertificate(ClientCertificateThumbprint);
        }

        /// <summary>
        /// Unlike the single-certificate lookup, this passes the thumbprint straight to the store
        /// search without a blank check, and returns every valid match, possibly none.
        /// </summary>
        public X509Certificate2Collection Get509Certificate2Collection(string ClientCertificateThumbprint)
        {
            var certStore = ClientCertificateStore.GetStore(StoreLocation.LocalMachine);
            return certStore.GetCertificateCollectionFromStore(ClientCertificateThumbprint);
        }

        /// <summary>
        /// Wraps the one certificate loaded from the file in a single-item collection.
        /// </summary>
        public X509Certificate2Collection Get509Certificate2Collection(string certFileLocation, string password)
        {
            return new X509Certificate2Collection(Get509Certificate2(certFileLocation, password));
        }

        public X509Certificate2 Get509Certificate2(string certFileLocation, string password)
        {
            X509Certificate2 certificate;

            // A null or empty password loads the file with the no-password constructor, so files
            // without a password load too.
            if (!string.IsNullOrEmpty(password))
            {
                certificate = new X509Certificate2(certFileLocation, password);
            }
            else
            {
                certificate = new X509Certificate2(certFileLocation);
            }

            return certificate;
        }

        #endregion

        #region "IDisposable Support"

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
