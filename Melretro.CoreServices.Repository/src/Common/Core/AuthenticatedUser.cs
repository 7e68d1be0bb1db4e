using System;
using System.IdentityModel.Claims;
using System.IdentityModel.Tokens;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// A user with application claims: the token CoreServices hands out and reads back from the
    /// "ICSToken" Authorization header.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class AuthenticatedUser : IExtensibleDataObject
    {
        /// <summary>
        /// Created on first use and shared by every instance and by the static deserializer.
        /// </summary>
        private static DataContractJsonSerializer UserApplicationsSerializer;

        private string _serializedClaims;

        public AuthenticatedUser()
        {
            ApplicationClaims = new UserApplications();
        }

        /// <summary>
        /// Takes the claims and signature of a received token and fills User from the first
        /// application's identity claims. The caller checks the signature with IsSignatureValid.
        /// </summary>
        public AuthenticatedUser(UserApplications appclaims, string signature)
        {
            HeaderSignature = signature;
            ApplicationClaims = appclaims;
            if (appclaims.Count == 0)
            {
                throw new SecurityTokenValidationException("Authentication token is does not contain claims");
            }

            User user = new User();
            foreach (UserApplicationClaim claim in appclaims[0].Claims)
            {
                if (claim.ClaimType.Equals(ClaimTypes.NameIdentifier) && claim.Right.Equals(Rights.Identity))
                {
                    user.Name = claim.Resource;
                }
                else if (claim.ClaimType.Equals(ClaimTypes.PPID) && claim.Right.Equals(Rights.PossessProperty))
                {
                    user.Id = int.Parse(claim.Resource);
                }
                else if (claim.ClaimType.Equals(ClaimTypes.Email) && claim.Right.Equals(Rights.PossessProperty))
                {
                    user.EmailAddress = claim.Resource;
                }
            }
            // A token without a name leaves User null.
            if (!string.IsNullOrEmpty(user.Name))
            {
                User = user;
            }
        }

        [DataMember(Order = 1)]
        public User User { get; set; }

        [DataMember(Order = 2)]
        public UserApplications ApplicationClaims { get; set; }

        [DataMember(Order = 3)]
        public String HeaderSignature { get; set; }

        /// <summary>
        /// The complete Authorization header value, set when the caller asked for it.
        /// </summary>
        [DataMember(Order = 4)]
        public String AuthorizationHeader { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Returns the claims as base64 of their JSON. The result is cached, so later changes to
        /// ApplicationClaims are not reflected.
        /// </summary>
        public string GetSerializedClaims()
        {
            if (!String.IsNullOrEmpty(_serializedClaims)) return _serializedClaims;

            if (UserApplicationsSerializer == null)
            {
                UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
            }
            using (var ms = new MemoryStream())
            {
                UserApplicationsSerializer.WriteObject(ms, ApplicationClaims);
                _serializedClaims = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
                return _serializedClaims;
            }
        }

        /// <summary>
        /// Reads claims written by GetSerializedClaims.
        /// </summary>
        public static UserApplications GetDeserializedClaims(string claims)
        {
            if (UserApplicationsSerializer == null)
            {
                UserApplicationsSerializer = new DataContractJsonSerializer(typeof(UserApplications));
            }
            claims = Encoding.UTF8.GetString(Convert.FromBase64String(claims));
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(claims)))
                return UserApplicationsSerializer.ReadObject(ms) as UserApplications;
        }

        /// <summary>
        /// Gets the HTTP Authorization header for this user.
        /// </summary>
        public string GetAuthorizationHeader()
        {
            return "ICSToken " + GetSerializedClaims() + ":" + HeaderSignature;
        }

        /// <summary>
        /// Returns the base64 HMAC-SHA256 of the serialized claims.
        /// </summary>
        public string GetSerializedClaimsSignature(byte[] signingKey)
        {
            using (var hasher = new HMACSHA256(signingKey))
            {
                byte[] hash = hasher.ComputeHash(Encoding.ASCII.GetBytes(GetSerializedClaims()));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// True when HeaderSignature is the signature of the claims under the given key.
        /// </summary>
        public bool IsSignatureValid(byte[] signingKey)
        {
            if (HeaderSignature == null)
            {
                return false;
            }
            byte[] a = Encoding.ASCII.GetBytes(GetSerializedClaimsSignature(signingKey));
            byte[] b = Encoding.ASCII.GetBytes(HeaderSignature);
            // Compares in time that does not depend on where the two differ.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }
    }
}
