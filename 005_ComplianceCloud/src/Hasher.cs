/*
 * Builds a lowercase hexadecimal SHA-1 digest, always 40 characters long, from the ToString text
 * of each input joined in order plus a fixed suffix; null items add nothing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ComplianceCloud
{
	public class Hasher
	{
		#region Methods

		public static string GenerateHash(object[] input)
		{
			var sb = new StringBuilder();
			foreach (var item in input)
				sb.Append(item);

			var password = sb.ToString();

			// ASCII encoding turns any non-ASCII character into '?', so exactly one byte per
			// character fills the buffer.
			var encoder = Encoding.ASCII.GetEncoder();
			password += "HASH_SALT_PLACEHOLDER";
			var passwordBytes = new byte[password.Length];
			encoder.GetBytes(password.ToCharArray(), 0, password.Length, passwordBytes, 0, true);
			SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
			string hash = BitConverter.ToString(cryptoTransformSHA1.ComputeHash(passwordBytes)).Replace("-", "").ToLower();

			return hash;
		}

		#endregion
	}
}
