/*
 * Encrypts a string into bytes and decrypts those bytes back with AES. Both directions build the
 * cipher through create. create takes the IV from iv16 and derives the key from code8 and salt8
 * with PBKDF2, so decrypt recovers the text only when it gets the same three strings that encrypt
 * used. The tests store the bytes from encrypt in Settings.passWord.
 */
using System.Security.Cryptography;
using System.Text;

namespace elvaza
{
    /// <summary>
    /// 設定のパスワードを AES で暗号化・復号する
    /// </summary>
    class aesEncrypt
    {
        public byte[] encrypt(string text, string iv16, string code8, string salt8)
        {
            using (Aes aes = create(iv16, code8, salt8))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // With the Aes default padding (PKCS7), the 11 UTF-8 bytes of "s3cret-pass" come
                // out as one 16-byte block.
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        public string decrypt(byte[] data, string iv16, string code8, string salt8)
        {
            using (Aes aes = create(iv16, code8, salt8))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        // IV は iv16 の 16 文字、鍵は code8 と salt8 から導出
        private static Aes create(string iv16, string code8, string salt8)
        {
            Aes aes = Aes.Create();
            // AES needs a 16-byte IV, so iv16 must encode to exactly 16 UTF-8 bytes or this
            // assignment throws.
            aes.IV = Encoding.UTF8.GetBytes(iv16);
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(code8, Encoding.UTF8.GetBytes(salt8), 1000, HashAlgorithmName.SHA256))
            {
                // 32 derived bytes give a 256-bit key.
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
