/*
 * Checks that a password survives a save and a load of the settings without appearing in plain
 * text. The password is encrypted with aesEncrypt and put into Settings. The object is written
 * with XmlSerializer to a temporary file and read back. The test then decrypts the loaded bytes
 * with the same three strings and checks that neither those bytes nor the file text contain the
 * password.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace elvaza.Tests
{
    public class SettingsTests
    {
        // Window2 の設定用コード
        const string ivCode16 = "iyd0iOrFsBEp7LOW";
        /// <summary>
        /// code8 and salt8 feed the key derivation, so encrypt and decrypt must get the same
        /// values.
        /// </summary>
        const string code8 = "diqoMrly";
        const string salt8 = "NE19d6xL";

        [Fact]
        public void PasswordSurvivesTheSettingFileEncrypted()
        {
            Settings saved = new Settings { userName = "viewer", hashTags = "#live" };
            saved.passWord = new aesEncrypt().encrypt("s3cret-pass", ivCode16, code8, salt8);
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // saveSetting / loadSetting と同じ書き方・読み方
                using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    new XmlSerializer(typeof(Settings)).Serialize(writer, saved);
                }
                Settings loaded;
                using (StreamReader reader = new StreamReader(path, Encoding.Default))
                {
                    loaded = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(reader);
                }

                Assert.Equal("viewer", loaded.userName);
                Assert.Equal("s3cret-pass", new aesEncrypt().decrypt(loaded.passWord, ivCode16, code8, salt8));
                // The stored bytes are ciphertext, so decoding them as UTF-8 does not give the
                // password.
                Assert.DoesNotContain("s3cret-pass", Encoding.UTF8.GetString(loaded.passWord));
                // XmlSerializer writes a byte array as base64 text, so the file holds only the
                // encoded ciphertext.
                Assert.DoesNotContain("s3cret-pass", File.ReadAllText(path));
            }
            finally
            {
                // The finally block removes the temporary file even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
