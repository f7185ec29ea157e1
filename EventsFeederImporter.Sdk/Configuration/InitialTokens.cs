namespace EventsFeederImporter.Sdk.Configuration
{
    using System;

    /// <summary>
    /// Stored refresh token. ObtainedAtUtcDate is reset only when the token value changes.
    /// </summary>
    public class InitialTokens
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the refresh token.
        /// </summary>
        /// <value>
        /// The refresh token.
        /// </value>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Gets or sets the file date of the obtained at UTC.
        /// </summary>
        /// <value>
        /// The file date of the obtained at UTC.
        /// </value>
        public DateTime ObtainedAtUtcDate { get; set; }
        #endregion //Public Properties
    }
}
