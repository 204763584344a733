/*
 * Turns strings into authenticated ciphertext and back, and makes random tokens. EncryptString
 * derives two keys from one password with PBKDF2, each with its own random salt. It encrypts with
 * AES-256-CBC under the first key and signs the salts, IV and ciphertext with HMAC-SHA256 under
 * the second. DecryptString reads the salts back, derives both keys again and checks the tag
 * before it decrypts. Each instance remembers the ciphertexts it was asked to decrypt and refuses
 * repeats, while GeneratePassword and FixedPassword supply passwords: a random base-36 string, or
 * one taken from the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace MultiLaunch
{
    public class Crypt
    {
        private const int BLOCK_BIT_SIZE = 128;
        /// <summary>
        /// 16 bytes, which is both the IV length and the size that DecryptBytes assumes for the IV
        /// slot when checking input length.
        /// </summary>
        private const int BLOCK_SIZE = BLOCK_BIT_SIZE / 8;
        private const int KEY_BIT_SIZE = 256;
        private const int KEY_SIZE = KEY_BIT_SIZE / 8;
        /// <summary>
        /// Each of the two salts is 8 bytes, so every payload starts with 16 bytes of salts.
        /// </summary>
        private const int SALT_SIZE = 8;
        private const int HASH_ITERATIONS = 8000;
        private const long RANDOM_LOW = 60466176; // "100000" base36 
        private const long RANDOM_HIGH = 3656158440062975; // "zzzzzzzzzz" base36

        /// <summary>
        /// Digit table for ToBase36 and FromBase36: a character's index is its digit value, and the
        /// radix is this string's length.
        /// </summary>
        private const string BASE36_CHARS = "0123456789abcdefgh+jk-mn=pqrstuvwxyz";

        /// <summary>
        /// Ciphertexts already passed to DecryptString on this instance; a repeat returns an empty
        /// string, even if the first attempt failed.
        /// </summary>
        private readonly HashSet<string> _alreadyUsed;

        public Crypt()
        {
            _alreadyUsed = new HashSet<string>();
        }

        public string GeneratePassword()
        {
            // The number lies from RANDOM_LOW up to just below RANDOM_HIGH, so the result has 6 to
            // 10 digits.
            return ToBase36(RandomLong(RANDOM_LOW, RANDOM_HIGH));
        }

        public string FixedPassword()
        {
            // Takes the hardware address of the first interface, in enumeration order, that is up
            // and reports a non-blank address. If that changes, a token encrypted with the old
            // value no longer decrypts.
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    var candidate = networkInterface.GetPhysicalAddress().ToString();
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        continue;
                    }
                    return candidate;
                }
            }
            return "DotNetRocks!"; // fallback
        }

        /// <summary>
        /// Layout before Base64 is salt1 (8) | salt2 (8) | IV (16) | AES-CBC ciphertext | HMAC tag
        /// (32). For example, "Ping" is 4 UTF-8 bytes, padded to one 16-byte block, giving 80 bytes
        /// and a 108-character string. Any exception yields an empty string.
        /// </summary>
        public string EncryptString(string text, string password)
        {
            try
            {
                var payload = new byte[SALT_SIZE * 2];
                var plainText = Encoding.UTF8.GetBytes(text);

                var offset = 0;

                byte[] key;
                // Given a salt size, Rfc2898DeriveBytes makes a random salt; it is copied into the
                // payload so the decryptor can derive the same key again.
                using (var rfc = new Rfc2898DeriveBytes(password, SALT_SIZE, HASH_ITERATIONS))
                {
                    var salt = rfc.Salt;
                    key = rfc.GetBytes(KEY_SIZE);
                    Array.Copy(salt, 0, payload, offset, salt.Length);
                    offset += salt.Length;
                }

                byte[] key2;
                // A second independent salt and key, used only for the HMAC, so the cipher key and
                // the authentication key differ.
                using (var rfc = new Rfc2898DeriveBytes(password, SALT_SIZE, HASH_ITERATIONS))
                {
                    var salt = rfc.Salt;
                    key2 = rfc.GetBytes(KEY_SIZE);
                    Array.Copy(salt, 0, payload, offset, salt.Length);
                }
                var encryptedText = EncryptBytes(plainText, key, key2, payload);
                return Convert.ToBase64String(encryptedText);
            }
            catch
            {
                return string.Empty;
            }
        }

        public string DecryptString(string encryptedText, string password)
        {
            try
            {
                // Checked first and recorded before parsing, so a malformed or tampered string is
                // also refused on any later call.
                if (_alreadyUsed.Contains(encryptedText))
                {
                    return string.Empty;
                }
                _alreadyUsed.Add(encryptedText);

                // Non-Base64 input throws here and ends as an empty string; the first 16 bytes are
                // the two salts EncryptString wrote.
                var cipherBytes = Convert.FromBase64String(encryptedText);
                var salt1 = new byte[SALT_SIZE];
                var salt2 = new byte[SALT_SIZE];
                Array.Copy(cipherBytes, 0, salt1, 0, salt1.Length);
                Array.Copy(cipherBytes, salt1.Length, salt2, 0, salt2.Length);

                byte[] key;
                using (var rfc = new Rfc2898DeriveBytes(password, salt1, HASH_ITERATIONS))
                {
                    key = rfc.GetBytes(KEY_SIZE);
                }

                byte[] key2;
                using (var rfc = new Rfc2898DeriveBytes(password, salt2, HASH_ITERATIONS))
                {
                    key2 = rfc.GetBytes(KEY_SIZE);
                }

                // Every failure in DecryptBytes (short input, tag mismatch, bad padding) throws
                // and turns into an empty string below.
                var decryptedBytes = DecryptBytes(cipherBytes, key, key2, salt1.Length + salt2.Length);

                var decryptedText = Encoding.UTF8.GetString(decryptedBytes);
                return decryptedText;
            }
            catch
            {
                return string.Empty;
            }
        }

        private string ToBase36(long input)
        {
            // Digits are produced least significant first, and Stack.ToArray returns them in pop
            // order, so the most significant digit comes first. For example, 40 pushes '4' and
            // then '1', giving "14"; an input of zero gives an empty string.
            long value = Math.Abs(input);
            var charArray = BASE36_CHARS.ToCharArray();

            var stack = new Stack<char>();

            while (value != 0)
            {
                stack.Push(charArray[value % BASE36_CHARS.Length]);
                value /= BASE36_CHARS.Length;
            }

            return new string(stack.ToArray());
        }

        private long FromBase36(string input)
        {
            // Reads digits right to left, weighting the i-th from the right by 36^i: "14" gives
            // 4·1 + 1·36 = 40.
            var raw = input.ToLower();
            long result = 0;

            var index = 0;
            for (var i = raw.Length - 1; i >= 0; i--)
            {
                result += BASE36_CHARS.IndexOf(raw[i]) * (long)Math.Pow(BASE36_CHARS.Length, index);
                index++;
            }
            return result;
        }

        private long RandomLong(long min, long max)
        {
            byte[] buf = new byte[8];
            RandomNumberGenerator.Fill(buf);
            // The remainder's magnitude is below max - min, so after Math.Abs and adding min the
            // result falls in [min, max).
            return (Math.Abs(BitConverter.ToInt64(buf, 0) % (max - min)) + min);
        }

        private byte[] EncryptBytes(byte[] textBytes, byte[] cryptKey, byte[] authKey, byte[] payload)
        {
            // Setup Cipher Text Bytes
            byte[] cipherText;
            byte[] iv;
            // Aes.Create may return null; that is treated as fatal and caught by EncryptString.
            var aesAlg = Aes.Create();
            if (aesAlg == null)
            {
                throw new Exception("Unable to encrypt");
            }
            using (aesAlg)
            {
                // Setup Properties
                aesAlg.KeySize = KEY_BIT_SIZE;
                aesAlg.BlockSize = BLOCK_BIT_SIZE;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                // A fresh random IV on each call, so encrypting the same text twice gives
                // different output.
                aesAlg.GenerateIV();
                iv = aesAlg.IV;

                // Encrypt Bytes
                using (var encryptor = aesAlg.CreateEncryptor(cryptKey, iv))
                using (var ms = new MemoryStream())
                {
                    // Disposing the writer and CryptoStream writes the final padded block, so
                    // ms.ToArray must run after they close.
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (var msEncrypt = new BinaryWriter(cs))
                        {
                            msEncrypt.Write(textBytes);
                        }
                    }
                    cipherText = ms.ToArray();
                }
            }
            // Compute Authentication
            using (var hashMac = new HMACSHA256(authKey))
            {
                using (var ms = new MemoryStream())
                {
                    using (var msAuth = new BinaryWriter(ms))
                    {
                        // The MAC covers salts, IV and ciphertext and is appended to the same
                        // stream, so the tag occupies the last 32 bytes; Flush makes sure ms holds
                        // every byte before it is hashed.
                        msAuth.Write(payload);
                        msAuth.Write(iv);
                        msAuth.Write(cipherText);
                        msAuth.Flush();

                        var mac = hashMac.ComputeHash(ms.ToArray());
                        msAuth.Write(mac);
                    }

                    return ms.ToArray();
                }
            }
        }

        private byte[] DecryptBytes(byte[] cipherBytes, byte[] cryptKey, byte[] authKey, int payloadLength)
        {
            // Auth Decode & Verify
            using (var hmac = new HMACSHA256(authKey))
            {
                // The HMAC-SHA256 tag is 32 bytes and is read from the end of the input.
                var sentTag = new byte[hmac.HashSize / 8];
                var calcTag = hmac.ComputeHash(cipherBytes, 0, cipherBytes.Length - sentTag.Length);
                // Inputs shorter than tag, salts and IV together (32 + 16 + 16 = 64 bytes) are
                // rejected.
                if (cipherBytes.Length < sentTag.Length + payloadLength + BLOCK_SIZE)
                {
                    throw new Exception("Invalid Cipher");
                }
                Array.Copy(cipherBytes, cipherBytes.Length - sentTag.Length, sentTag, 0, sentTag.Length);

                // Differences are OR-ed over all 32 bytes instead of stopping at the first
                // mismatch.
                var compare = 0;
                for (var i = 0; i < sentTag.Length; i++)
                {
                    compare |= sentTag[i] ^ calcTag[i];
                }

                if (compare != 0)
                {
                    throw new Exception("Invalid Cipher");
                }

                // Setup Decode
                var aesAlg = Aes.Create();
                if (aesAlg == null)
                {
                    throw new Exception("Invalid Cipher");
                }
                using (aesAlg)
                {
                    aesAlg.KeySize = KEY_BIT_SIZE;
                    aesAlg.BlockSize = BLOCK_BIT_SIZE;
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;

                    // Get Initialization Vector & Decode
                    var iv = new byte[BLOCK_SIZE];
                    // The IV follows the two salts, at offset 16.
                    Array.Copy(cipherBytes, payloadLength, iv, 0, iv.Length);

                    using (var decryptor = aesAlg.CreateDecryptor(cryptKey, iv))
                    {
                        using (var ms = new MemoryStream())
                        {
                            using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                            {
                                using (var msDecrypt = new BinaryWriter(cs))
                                {
                                    // The ciphertext is everything between the IV and the tag; in
                                    // the 80-byte example that is 80 - 16 - 16 - 32 = 16 bytes.
                                    // PKCS7 padding is stripped when the CryptoStream closes.
                                    msDecrypt.Write(cipherBytes, payloadLength + iv.Length, cipherBytes.Length - payloadLength - iv.Length - sentTag.Length);
                                }
                            }

                            return ms.ToArray();
                        }
                    }
                }
            }
        }
    }
}
