/*
 * Encrypts UTF-8 strings to Base64 text with Triple DES and decrypts such text back. SetKey and
 * SetIv store the key and IV in shared static state. Both must be called before Encrypt or
 * Decrypt, which throw InvalidOperationException otherwise.
 */
using System;
using System.Text;
using System.Security.Cryptography;

static class TripleDesCipher
{
	private static Func<byte[]> Key;
	private static Func<byte[]> Vector;
	
    internal static void SetKey(byte[] key)
    {
		// The lambda holds the caller's array itself, not a copy, so later changes to that array
		// change the key used.
		Key = ()=>{return key;};
    }
	
	internal static void SetIv(byte[] vector)
    {
		Vector = () => {return vector;};
		
    }

	//Encript a string
    internal static string Encrypt(string input)
    {
        CheckKeyAndVector();
        using (TripleDES tripleDESalg = TripleDES.Create())
        {
            using (ICryptoTransform ct = tripleDESalg.CreateEncryptor(Key(), Vector()))
            {
                var plainText = Encoding.UTF8.GetBytes(input);
                // The whole input is transformed in a single final-block call.
                var buffer = ct.TransformFinalBlock(plainText, 0, plainText.Length);

                return Convert.ToBase64String(buffer);
            }
        }
    }

	//Decript a string
    internal static string Decrypt(string input)
    {
        CheckKeyAndVector();
        using (TripleDES tripleDESalg = TripleDES.Create())
        {
            using (ICryptoTransform ct = tripleDESalg.CreateDecryptor(Key(),Vector()))
            {
                // Input that is not valid Base64 throws FormatException here, before any
                // decryption.
                var encryptedBytes = Convert.FromBase64String(input);
                var buffer = ct.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

                return Encoding.UTF8.GetString(buffer);
            }
        }
    }
	
	//Check is key and vector are aviable
	static void CheckKeyAndVector()
	{
		if (Key == null || Vector == null)
            throw new InvalidOperationException(StringOperations.GetEncryptionKeyNotSet());
	}
	
}
