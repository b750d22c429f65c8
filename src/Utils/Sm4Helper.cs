/*
 * Wraps the SM4 ECB encrypt and decrypt functions of a native library for string use: the input
 * and key become UTF-8 bytes, the native call fills a fresh byte buffer, and that buffer is turned
 * back into a string cut at its first zero byte. The storage helper uses both methods on the same
 * key to read and write its file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;

namespace AutoUpdate.Utils
{
    class Sm4Helper
    {
        [DllImport(@"GM_x86.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern void SM4_encrypt_ecb(byte[] key, int mode, byte[] plaintext, int plaintext_len, byte[] enc_output);
        [DllImport(@"GM_x86.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static extern void SM4_decrypt_ecb(byte[] key, int mode, byte[] ciphertext, int ciphertext_len, byte[] dec_output);

        public static string Encrypt(string input, string key)
        {
            byte[] plaintext = Encoding.UTF8.GetBytes(input);
            // The output buffer is sized from the input length plus a margin, for example 30 input
            // bytes give 30 / 3 * 4 + 128 = 168 bytes.
            byte[] result = new byte[plaintext.Length / 3 * 4 + 128];

            SM4_encrypt_ecb(Encoding.UTF8.GetBytes(key), 1, plaintext, plaintext.Length, result);

            string output = Encoding.UTF8.GetString(result);
            // A new byte array starts zero-filled, so the first '\0' marks where the written
            // output ends; if the buffer holds no zero byte, IndexOf returns -1 and Remove throws.
            output = output.Remove(output.IndexOf('\0'));
            return output;
        }

        public static string Decrypt(string input, string key)
        {
            byte[] ciphertext = Encoding.UTF8.GetBytes(input);
            byte[] result = new byte[ciphertext.Length / 3 * 4 + 128];

            SM4_decrypt_ecb(Encoding.UTF8.GetBytes(key), 1, ciphertext, ciphertext.Length, result);

            string output = Encoding.UTF8.GetString(result);
            // Trimmed the same way as Encrypt, with the same exception when no zero byte is
            // present.
            output = output.Remove(output.IndexOf('\0'));
            return output;
        }

    }
}
