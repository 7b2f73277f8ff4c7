/*
 * Encrypts a string into Base64 text and decrypts it back with AES (Rijndael with its default
 * 256-bit key and 128-bit block). Both the key and the IV are derived from the class's two fixed
 * strings through Rfc2898DeriveBytes. Both methods repeat the same setup, so text from
 * EncryptString decrypts in DecryptString only while the strings, the byte order and the padding
 * stay identical. Each method returns true on success and writes its result through its ref
 * parameter, which is left untouched when anything throws.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.IO;


namespace SPZCommons
{
    // Decrypt a string into a string using a password
    //    Uses Aes encryption and base64 encoding to store encrypted value as string
    public static class Crypto
    {
        static string IV = "<SALT_PLACEHOLDER>";
        static string p = "<PASSWORD_PLACEHOLDER>";

        public static bool DecryptString(string encryptedString, ref string decryptedString)
        {
            try
            {
                // First we need to turn the input string into a byte array.
                // Then create a new stream with the encrypted bytes
                MemoryStream memoryStream = null;
                CryptoStream cryptoStream  = null;
                Rijndael rijndael = new RijndaelManaged();
                // The key is drawn first and the IV next from one derivation stream; changing this
                // order or these sizes here or in EncryptString makes the two methods disagree.
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(p, Encoding.UTF8.GetBytes(IV));
                rijndael.Key = rfc.GetBytes(rijndael.KeySize / 8);
                rijndael.IV = rfc.GetBytes(rijndael.BlockSize / 8);
                // Zero padding stores no length, so the loop below ends the text at the first zero
                // byte.
                rijndael.Padding = PaddingMode.Zeros;

                memoryStream = new MemoryStream(Convert.FromBase64String(encryptedString));

                // Now we need to create a decrptor that we are going to use to
                // read the encrypted bytes. We read an decrypted array of bytes.
                cryptoStream = new CryptoStream(memoryStream,rijndael.CreateDecryptor(), CryptoStreamMode.Read);

                byte[] fromEncrypt = new byte[memoryStream.Length + 1];

                // Read the decrypted bytes from the decrypting stream
                // and place them in a string.
                int decryptedByteCount = cryptoStream.Read(fromEncrypt, 0, fromEncrypt.Length);
                var index = 0;
                // Example: "abc" encrypts to one 16-byte block; decryption yields 3 text bytes
                // then 13 zeros, so index stops at 3. A zero byte inside the plaintext also ends
                // the text there.
                while (index < decryptedByteCount)
                {
                    if (fromEncrypt[index] == 0)
                    {
                        break;
                    }
                    index++;
                }

                decryptedString = Encoding.UTF8.GetString(fromEncrypt, 0, index);
                memoryStream.Close();
                cryptoStream.Close();

                return true;
            }
            catch (Exception ex)
            {
                // Invalid Base64, a null input or a wrong key all end here, and decryptedString
                // keeps its previous value.
                return false;
            }
        }

        public static bool EncryptString(ref string encryptedString, string plainText)
        {
            try
            {
                MemoryStream memoryStream = null;
                CryptoStream cryptoStream = null;
                Rijndael rijndael = new RijndaelManaged();
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(p, Encoding.UTF8.GetBytes(IV));
                rijndael.Key = rfc.GetBytes(rijndael.KeySize / 8);
                rijndael.IV = rfc.GetBytes(rijndael.BlockSize / 8);
                rijndael.Padding = PaddingMode.Zeros;

                memoryStream = new MemoryStream();

                cryptoStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);


                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                // Writes the zero-padded last block into memoryStream; its Length is read only
                // after this call.
                cryptoStream.FlushFinalBlock();
                // GetBuffer can return more bytes than were written, so Length bounds the
                // encoding. Example: 20 plaintext bytes pad to 32 and encode to 44 characters.
                encryptedString = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                
                cryptoStream.Close();
                memoryStream.Close();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
