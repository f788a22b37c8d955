/*
 * Builds the headers for an HMAC-SHA1 signed request. The constructor captures the request's path
 * and query, a Unix timestamp and the ids. GetAuthentificationHeader signs path, timestamp and UID
 * with the key read from the environment and returns them as three headers. The timestamp is fixed
 * at construction, so every header set built from one instance carries the same value.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;

namespace IxroVex.Utils
{
	public class TormeraViewsSignature
	{
		public string AAI { get; set; }

		public string A10_UID { get; set; }

		public string URI_to_sign { get; set; }


		protected string UnixTimestamp { get; set; }

		protected string ASK { get; set; }


		public TormeraViewsSignature (string urlRequest, string tormeraAPIId, string tormeraUID)
		{
			Uri requestURI =  new Uri(urlRequest);
			URI_to_sign = requestURI.PathAndQuery;
			// Whole seconds since the Unix epoch in UTC, truncated by the int cast.
			UnixTimestamp = ((int)(System.DateTime.Now.ToUniversalTime( ) - new System.DateTime( 1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
			// The secret, a lowercase hex string, is the setting TORMERA_API_SECRET_KEY of the
			// environment; there is no built-in one.
			ASK = Environment.GetEnvironmentVariable("TORMERA_API_SECRET_KEY") ?? throw new InvalidOperationException("TORMERA_API_SECRET_KEY is not set");

			if(String.IsNullOrEmpty(tormeraAPIId)){
				AAI = "YOUR_API_ID";
			}
			else{
				AAI = tormeraAPIId;
			}
			if(String.IsNullOrEmpty(tormeraUID)){
				A10_UID = "YOUR_DEFAULT_UID";
			}
			else{
				A10_UID = tormeraUID;
			}
		}

		protected string GetStringToSign()
		{
			// No separators are added: path-and-query "/a?b=2", timestamp "100" and UID "u1" give
			// "/a?b=2100u1".
			return URI_to_sign + UnixTimestamp + A10_UID;
		}

		/// <summary>
		/// Each pair of characters becomes one byte, so "0a1f" gives 0x0A and 0x1F. An odd trailing
		/// character is dropped.
		/// </summary>
		protected byte[] UnHexlify(string hexString)
		{
			byte[] returnValue = new byte[hexString.Length / 2];
			for (var i = 0; i < (hexString.Length / 2); i++)
				returnValue[i] = System.Convert.ToByte(16 * GetHexaDigitFromChar(hexString[2 * i]) + GetHexaDigitFromChar(hexString[(2 * i) + 1]));

			return returnValue;
		}

		/// <summary>
		/// Only '0'-'9' and 'a'-'f' are read; uppercase letters and any other character count as 0.
		/// </summary>
		protected byte GetHexaDigitFromChar(char c)
		{
			if (c >= '0' && c <= '9')	
				return System.Convert.ToByte(c - '0');
			else if (c >= 'a' && c <= 'f')	
				return System.Convert.ToByte(c - 'a' + 10);
			else 	
				return 0;
		}

		protected string GetSignature()
		{
			byte[] bytesToSign = Encoding.UTF8.GetBytes(GetStringToSign());

			using (HMACSHA1 signHash = new HMACSHA1(UnHexlify(ASK)))
			{
				return System.Convert.ToBase64String(signHash.ComputeHash(bytesToSign));
			}
		}

		protected string GetAuthorizationString(){
			return "AAI " + AAI + ":" + GetSignature();
		}

		public WebHeaderCollection GetAuthentificationHeader()
		{
			WebHeaderCollection signatureWHC = new WebHeaderCollection();
			signatureWHC.Add("X-AID-Timestamp", UnixTimestamp);
			signatureWHC.Add("X-AID-UID", A10_UID);
			signatureWHC.Add("Authorization", GetAuthorizationString());
			return signatureWHC;
		}

		public static string createAuthHeader(string username, string password)
		{
			byte[] unicodeData = System.Text.Encoding.Unicode.GetBytes(username + ":" + password);
			// The UTF-16 bytes are re-encoded as UTF-8 before Base64, so "a" and "b" yield
			// "Authorization: Basic YTpi".
			byte[] utf8Data = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.UTF8, unicodeData);
			return "Authorization: " + "Basic " + System.Convert.ToBase64String(utf8Data);
		}
	}
}
