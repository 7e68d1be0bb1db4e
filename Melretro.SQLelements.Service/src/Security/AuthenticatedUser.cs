using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.IdentityModel.Claims;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using Melretro.SQLelements.Common.Logging;
using Melretro.SQLelements.Core.CommonLayer;
using Melretro.SQLelements.Service.Properties;

namespace Melretro.SQLelements.Service.Security
{
    /// <summary>
    /// A user with application claims
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class AuthenticatedUser : IExtensibleDataObject
    {

        /// <summary>
        /// Created on first use and shared by every instance and by the static deserializer.
        /// </summary>
        private static DataContractJsonSerializer UserApplicationsSerializer;

        /// <summary>
        /// Gets or sets the User info
        /// </summary>
        [DataMember(Order = 1)]
        public User User { get; set; }

        /// <summary>
        /// Gets or sets the User Application Claims
        /// </summary>
        [DataMember(Order = 2)]
        public UserApplications ApplicationClaims { get; set; }

        /// <summary>
        /// Gets or sets the signature for the token
        /// </summary>
        [DataMember(Order = 3)]
        public String HeaderSignature { get; set; }

        private string _serializedClaims;

        /// <summary>
        /// Default constructor
        /// </summary>
        public AuthenticatedUser()
        {
            ApplicationClaims = new UserApplications();
        }

        /// <summary>
        /// Constructor that takes a user application claims and a signature
        /// </summary>
        /// <param name="appclaims">The application claims</param>
        /// <param name="signature">The signature for the token</param>
        public AuthenticatedUser(UserApplications appclaims, string signature)
        {
            HeaderSignature = signature;
            ApplicationClaims = appclaims;
            // permissions token signing key is `encrypted for storage`
            var transsigningkey = Melretro.SQLelements.Common.Helpers.EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey);
            // The signature is checked before the claim count, so an unsigned token is rejected as
            // invalid even when it is empty.
            if (!IsSignatureValid(Encoding.ASCII.GetBytes(transsigningkey)))
            {
                throw new SecurityTokenValidationException("Authentication token is invalid");
            }
            if (appclaims.Count == 0)
            {
                throw new SecurityTokenValidationException("Authentication token is does not contain claims");
            }

            // Validated. Populate things
            UserApplication app = appclaims[0];
            User user = new User();
            // If a claim type repeats, the later claim overwrites the earlier one.
            foreach (UserApplicationClaim claim in app.Claims)
            {
                if (claim.ClaimType.Equals(ClaimTypes.NameIdentifier) && claim.Right.Equals(Rights.Identity))
                {
                    user.Name = claim.Resource;
                }
                else if (claim.ClaimType.Equals(ClaimTypes.PPID) && claim.Right.Equals(Rights.PossessProperty))
                {
                    // Throws FormatException when the PPID resource is not an integer, which
                    // aborts construction.
                    user.Id = int.Parse(claim.Resource);
                }
                else if (claim.ClaimType.Equals(ClaimTypes.Email) && claim.Right.Equals(Rights.PossessProperty))
                {
                    user.EmailAddress = claim.Resource;
                }
            }
            // ICS-29879 Verify ICS user token was valid and non anonymous, otherwise, just return empty
            if (!string.IsNullOrEmpty(user.Name))
            {
                User = user;
            }
        }

        #region Properties
        /// <summary>
        /// ignoring this on purpose
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the serialized claims
        /// </summary>
        /// <returns>The UserApplications object serialized</returns>
        public string GetSerializedClaims()
        {
            // The result is cached, so changes to ApplicationClaims after the first call are not
            // reflected in later calls or signatures.
            if (!String.IsNullOrEmpty(_serializedClaims)) return _serializedClaims;

            if (UserApplicationsSerializer == null)
            {
                // store it in the static so we don't have to construct it every time
                UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
            }
            using (var ms = new MemoryStream())
            {
                UserApplicationsSerializer.WriteObject(ms, ApplicationClaims);
                // GetBuffer can be longer than the written data, so only the first Length bytes
                // are encoded.
                _serializedClaims = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
                return _serializedClaims;
            }
        }

        /// <summary>
        /// Deserializes the user application claims
        /// </summary>
        /// <param name="claims">The UserApplication claims object</param>
        /// <returns>The UserApplications object</returns>
        public static UserApplications GetDeserializedClaims(string claims)
        {
            if (UserApplicationsSerializer == null)
            {
                UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
            }
            // Throws FormatException if the input is not base64. The JSON reader detects the
            // UTF-16 encoding produced on the next line.
            claims = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(claims));
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(claims)))
                return UserApplicationsSerializer.ReadObject(ms) as UserApplications;
        }


        /// <summary>
        /// Gets the HTTP Authorization header for this user
        /// </summary>
        /// <returns>The authorization string</returns>
        public string GetAuthorizationHeader()
        {
            // Base64 never contains ':', so the first colon separates the claims from the
            // signature.
            return "ICSToken " + GetSerializedClaims() + ":" + HeaderSignature;
        }

        /// <summary>
        /// Calculates the signature of the serialized claims
        /// </summary>
        /// <param name="signingKey">The key to use when signing outgoing tokens</param>
        /// <returns>The base64 encoded signature of the serialized claims</returns>
        public string GetSerializedClaimsSignature(byte[] signingKey)
        {
            var hasher = new HMACSHA256(signingKey);
            hasher.Initialize();

            // The signature is computed over a fresh serialization of the claims, not the bytes
            // received. Member order and preserved extension data must therefore reproduce the
            // signer's JSON exactly.
            string claims = GetSerializedClaims();
            byte[] rgbHashv = hasher.ComputeHash(Encoding.ASCII.GetBytes(claims));
            // A 32-byte HMACSHA256 hash becomes 44 base64 characters.
            return Convert.ToBase64String(rgbHashv);
        }

        /// <summary>
        /// Determines if the claims signature is valid
        /// </summary>
        /// <param name="signingKey">The key to use when signing outgoing tokens</param>
        /// <returns>True when the claims signature is valid</returns>
        public bool IsSignatureValid(byte[] signingKey)
        {
            string signature = GetSerializedClaimsSignature(signingKey);
            // A missing signature header never matches.
            if (HeaderSignature == null)
            {
                return false;
            }
            return FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(HeaderSignature));
        }

        /// <summary>
        /// Compares two byte arrays in time that does not depend on where they differ
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // A length mismatch alone makes diff non-zero. For example, lengths 44 and 43 give 44
            // ^ 43 = 7. Only the shorter length is then compared.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        #endregion
    }
}
