using System.IO;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace LogisticalApp
{
    /// <summary>
    /// Obfuscates some files 
    /// </summary>
    public static class FileTransform
    {
        private static readonly byte[] Adjust;
        private static readonly RijndaelManaged rm;
        private static readonly UTF8Encoding encoder;
       
 
        /// <summary>
        /// init the static class
        /// </summary>
        static FileTransform()
        {
            // The one instance is shared by every call and keeps its default mode and padding, so
            // the same settings are used for FileIn and FileOut.
            rm = new RijndaelManaged();

            encoder = new UTF8Encoding();
            Adjust = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        }

        /// <summary>
        /// Returns the base64 of the transformed string
        /// </summary>
        public static string FileIn(string raw)
        {
            // A fresh random IV is generated on every call, so encrypting the same text twice
            // gives different output. The IV is stored on the shared rm instance, so the IV read
            // on the next lines is the one just generated.
            rm.GenerateIV();
            ICryptoTransform transform = rm.CreateEncryptor(Adjust, rm.IV);
            // The layout is IV (16 bytes) followed by the ciphertext. FileOut splits on that same
            // 16-byte boundary, so both methods must keep this order. For example, 5 bytes of
            // UTF-8 pad to one 16-byte block, giving 32 bytes in all, which is 44 base64
            // characters.
            var buffer = rm.IV.Concat(Transform(encoder.GetBytes(raw), transform));

            return Convert.ToBase64String(buffer.ToArray());
        }

        /// <summary>
        /// Transforms the input buffer to an output buffer
        /// </summary>
        public static byte[] FileIn(byte[] raw)
        {
            // The bytes are encrypted as their base64 text. Decoding the base64 result therefore
            // gives the raw IV followed by the ciphertext, not the original bytes.
            string s = Convert.ToBase64String(raw);
            string ret = FileIn(s);
            return Convert.FromBase64String(ret);
        }

        /// <summary>
        /// Returns the untransformed string
        /// </summary>
        /// <param name="raw">Base 64 Encrypted String</param>
        public static string FileOut(string raw)
        {
            var encrypted = Convert.FromBase64String(raw);

            // Anything shorter than 17 bytes cannot hold the 16-byte IV plus at least one byte of
            // ciphertext, so it is rejected before decryption.
            if (encrypted.Length < 17) throw new ArgumentException("Not a valid string", "transform");

            ICryptoTransform transform = rm.CreateDecryptor(Adjust, encrypted.Take(16).ToArray());

            var ret = Transform(encrypted.Skip(16).ToArray(), transform);
            return encoder.GetString(ret);
           
        }

        /// <summary>
        /// Transforms the input buffer to an output buffer
        /// </summary>
        public static byte[] FileOut(byte[] encrypted)
        {
            // This mirrors the byte[] FileIn. The decrypted text is the base64 of the original
            // bytes, which the next lines decode back.
            string s = Convert.ToBase64String(encrypted);
            string ret = FileOut(s);
            return Convert.FromBase64String(ret);
            
        }
        /// <summary>
        /// Uses the transform to transform the buffer
        /// </summary>
        private static byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            MemoryStream stream = new MemoryStream();
            // Disposing the CryptoStream flushes the final padded block. The stream is read only
            // after the using block, so the output is complete.
            using (CryptoStream cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                cs.Write(buffer, 0, buffer.Length);
            }
                    
            // MemoryStream.ToArray still works after the CryptoStream has closed the underlying
            // stream.
            return stream.ToArray();
        }

    }
}
