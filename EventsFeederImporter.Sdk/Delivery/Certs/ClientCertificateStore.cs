/*
 * Wraps an X509Store that is fixed to the TrustedPeople store at a location the caller chooses,
 * and finds certificates in it by thumbprint. GetStore is the only way to build one. The private
 * constructor creates the store object, and each lookup opens it read-only before searching. Every
 * search passes validOnly as true, so only certificates that pass validation come back. Dispose
 * clears the store reference once.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EventsFeederImporter.Sdk.Delivery.Certs
{
    public class ClientCertificateStore:IDisposable
    {
        private StoreLocation _storeLocation;
        private StoreName _storeName;
        private X509Store _x509Store;

        #region "Constructors"

        public static ClientCertificateStore GetStore(StoreLocation storeLocation)
        {
            return new ClientCertificateStore(storeLocation, StoreName.TrustedPeople);
        }

        private ClientCertificateStore(
            StoreLocation storeLocation,
            StoreName storeName)
        {
            this._storeLocation = storeLocation;
            this._storeName = storeName;
            _x509Store = new X509Store(_storeName, _storeLocation);
        }

        #endregion

        #region "Public methods"

        /// <summary>
        /// A null, empty or whitespace thumbprint skips the store entirely and returns null.
        /// </summary>
        public X509Certificate2 GetClientCertificate(string certificateThumbprint)
        {
            X509Certificate2 clientCertificate = null;

            if (!string.IsNullOrWhiteSpace(certificateThumbprint))
            {
                clientCertificate = this.GetCertificateFromStore(certificateThumbprint);
            }

            return clientCertificate;
        }

        #endregion

        #region "Protected methods"

        /// <summary>
        /// When several certificates match, the first in the collection is returned; when none
        /// match, the result is null.
        /// </summary>
        protected X509Certificate2 GetCertificateFromStore(string certificateThumbprint)
        {
            _x509Store.Open(OpenFlags.ReadOnly);

            var certCollection = this._x509Store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, true);

            return certCollection.Count > 0 ? certCollection[0] : null;
        }

        /// <summary>
        /// Returns all valid matches for the thumbprint, and an empty collection when none match.
        /// </summary>
        public X509Certificate2Collection GetCertificateCollectionFromStore(string certificateThumbprint)
        {
            _x509Store.Open(OpenFlags.ReadOnly);

            return _x509Store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, true);
        }

        #endregion

        #region "IDisposable Support"

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Clearing the reference means any later lookup on this instance throws.
                    _x509Store = null;
                }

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
