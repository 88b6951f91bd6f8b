/*
 * Encrypts and decrypts files and strings with Rijndael, using a key and IV derived from the
 * password alone, so each method can rebuild the same pair without storing anything else. Strings
 * travel as Base64 of the cipher bytes, and files are streamed in 1024-byte chunks.
 * WriteEncodeTextToXml is the entry point on the XML side: it turns a setting into an encrypted
 * element that DecryptString can read back with the same secret.
 */
using System;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Mivolix.Action
{
    /// <summary> Utility class for encryption and decryption.
    /// </summary>
    internal class EncryptUtility
    {
        /// <summary>
        /// Runs PBKDF2 over the password with a fixed salt and 1000 iterations. Successive GetBytes
        /// calls continue one output stream, so the key is the first bytes and the IV is the bytes
        /// after it. With the RijndaelManaged defaults of 256-bit keys and 128-bit blocks, this
        /// takes 32 bytes and then 16 bytes. The call order must stay the same in every caller, or
        /// decryption gets a different key and IV.
        /// </summary>
        private static void CreateKeyAndIV(string passwordString, int keyBitLength, out byte[] keyByte, int ivBitLength, out byte[] iVByte)
        {
            var saltByte = Encoding.UTF8.GetBytes("$MIVOLIX-DOCUMENT-CAPTURE2#");
            var rfc2898 = new Rfc2898DeriveBytes(passwordString, saltByte);

            rfc2898.IterationCount = 1000;

            keyByte = rfc2898.GetBytes(keyBitLength / 8);
            iVByte = rfc2898.GetBytes(ivBitLength / 8);
        }

        /// <summary> Encrypt file.
        /// </summary>
        public static void EncryptFile(string srcFilePath, string destFilePath, string password)
        {
            using (var rijndael = new RijndaelManaged())
            {
                byte[] keyByte;
                byte[] iVByte;

                CreateKeyAndIV(password, rijndael.KeySize, out keyByte, rijndael.BlockSize, out iVByte);

                rijndael.Key = keyByte;
                rijndael.IV = iVByte;

                using (var destFileStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                {
                    ICryptoTransform encryptor = rijndael.CreateEncryptor();

                    // Disposing the CryptoStream writes the final padded block, so it has to close
                    // before destFileStream does; otherwise the output file would be cut short.
                    using (var cryptoStream = new CryptoStream(destFileStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (var srcFileStream = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
                        {
                            var buffer = new byte[1024];
                            var readSize = 0;

                            while ((readSize = srcFileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cryptoStream.Write(buffer, 0, readSize);
                            }
                        }
                    }
                    encryptor.Dispose();
                }
            }
        }

        /// <summary> Decrypt file.
        /// </summary>
        public static void DecryptFile(string srcFilePath, string destFilePath, string password)
        {
            using (var rijndael = new RijndaelManaged())
            {
                byte[] keyByte;
                byte[] iVByte;

                // Decryption rebuilds the exact key and IV from the password, so it gives the
                // plaintext only with the same password and the same derivation steps used in
                // EncryptFile.
                CreateKeyAndIV(password, rijndael.KeySize, out keyByte, rijndael.BlockSize, out iVByte);

                rijndael.Key = keyByte;
                rijndael.IV = iVByte;

                using (var srcFileStream = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
                {
                    ICryptoTransform decryptor = rijndael.CreateDecryptor();
                    // Padding is removed only when the last block is read, so a wrong password may
                    // surface as a CryptographicException while reading the end of the file rather
                    // than as an early stop.
                    CryptoStream cryptoStream = new CryptoStream(srcFileStream, decryptor, CryptoStreamMode.Read);

                    using (var destFileStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[1024];
                        var readSize = 0;

                        while ((readSize = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destFileStream.Write(buffer, 0, readSize);
                        }

                        cryptoStream.Close();
                        decryptor.Dispose();
                    }
                }
            }
        }

        /// <summary> Decrypt string.
        /// </summary>
        internal static string DecryptString(string encryptedString, string password)
        {
            using (var rijndael = new RijndaelManaged())
            {
                byte[] keyByte;
                byte[] iVByte;

                CreateKeyAndIV(password, rijndael.KeySize, out keyByte, rijndael.BlockSize, out iVByte);

                rijndael.Key = keyByte;
                rijndael.IV = iVByte;

                // Convert.FromBase64String throws FormatException for text that is not Base64,
                // before any decryption starts.
                using (var encryptedMemStream = new MemoryStream(Convert.FromBase64String(encryptedString)))
                {
                    ICryptoTransform decryptor = rijndael.CreateDecryptor();
                    using (var reader = new StreamReader(new CryptoStream(encryptedMemStream, decryptor, CryptoStreamMode.Read), Encoding.UTF8 ))
                    {
                        // The plaintext is read as UTF-8, the encoding EncryptString uses before
                        // encrypting.
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary> Encrypt string.
        /// </summary>
        public static string EncryptString(string unEncryptedString, string password)
        {
            using (var rijndael = new RijndaelManaged())
            {
                byte[] keyByte;
                byte[] iVByte;

                CreateKeyAndIV(password, rijndael.KeySize, out keyByte, rijndael.BlockSize, out iVByte);

                rijndael.Key = keyByte;
                rijndael.IV = iVByte;

                using (var encryptedMemStream = new MemoryStream())
                {
                    ICryptoTransform encryptor = rijndael.CreateEncryptor();

                    using (var cryptoStream = new CryptoStream(encryptedMemStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (var unEncryptedMemStream = new MemoryStream(Encoding.UTF8.GetBytes(unEncryptedString)))
                        {
                            var buffer = new byte[1024];
                            int readSize;

                            while ((readSize = unEncryptedMemStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cryptoStream.Write(buffer, 0, readSize);
                            }
                        }
                    }
                    // The CryptoStream is already disposed here, so its final block is in
                    // encryptedMemStream. ToArray still works on the closed MemoryStream, and the
                    // Base64 text it yields is the form DecryptString expects.
                    encryptor.Dispose();

                    //  base64形式に変換する
                    return Convert.ToBase64String(encryptedMemStream.ToArray());
                }
            }
        }

        /// <summary> Encrypt string and write as text to xml.
        /// </summary>
        public static void WriteEncodeTextToXml(XmlWriter writer, String tagName, String text, String secret)
        {
            // Null and empty text become an empty element without encryption, and ReadXml in
            // OneNoteActionImpl returns such a value without calling DecryptString.
            if (String.IsNullOrEmpty(text))
            {
                writer.WriteElementString(tagName, String.Empty);
                return;
            }
            try
            {
                var encryptedText = EncryptString(text, secret);
                writer.WriteElementString(tagName, encryptedText);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                writer.WriteElementString(tagName, text);
            }
        }
    }
}
