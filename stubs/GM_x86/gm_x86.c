/*
 * Stand-in for the native SM4 library GM_x86.dll that Sm4Helper imports (Linux only).
 * Built as libGM_x86.so against OpenSSL's SM4:
 *   gcc -shared -fPIC -o libGM_x86.so gm_x86.c -lcrypto
 * SM4_encrypt_ecb: SM4-ECB with PKCS#7 padding under the first 16 bytes of key, output NUL-terminated Base64.
 * SM4_decrypt_ecb: the reverse; input that does not decrypt gives an empty string.
 * mode 1 (the one Sm4Helper passes) is Base64 text; no other mode is used.
 */
#include <string.h>
#include <stdlib.h>
#include <openssl/evp.h>

static int sm4_ecb(const unsigned char *key, int enc, const unsigned char *in, int in_len, unsigned char *out)
{
    int len = 0, fin = 0, ok;
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_sm4_ecb(), NULL, key, NULL, enc)
        && EVP_CipherUpdate(ctx, out, &len, in, in_len)
        && EVP_CipherFinal_ex(ctx, out + len, &fin);
    EVP_CIPHER_CTX_free(ctx);
    return ok ? len + fin : -1;
}

void SM4_encrypt_ecb(unsigned char *key, int mode, unsigned char *plaintext, int plaintext_len, unsigned char *enc_output)
{
    unsigned char *cipher = malloc(plaintext_len + 16);
    int len = sm4_ecb(key, 1, plaintext, plaintext_len, cipher);
    (void)mode;
    enc_output[0] = '\0';
    if (len >= 0)
    {
        EVP_EncodeBlock(enc_output, cipher, len); /* writes the terminating NUL */
    }
    free(cipher);
}

void SM4_decrypt_ecb(unsigned char *key, int mode, unsigned char *ciphertext, int ciphertext_len, unsigned char *dec_output)
{
    unsigned char *cipher = malloc(ciphertext_len + 4);
    int len = -1;
    (void)mode;
    dec_output[0] = '\0';
    if (ciphertext_len > 0 && ciphertext_len % 4 == 0)
    {
        len = EVP_DecodeBlock(cipher, ciphertext, ciphertext_len);
    }
    if (len > 0)
    {
        /* EVP_DecodeBlock counts the bytes that '=' padding stands for */
        len -= (ciphertext[ciphertext_len - 1] == '=') + (ciphertext[ciphertext_len - 2] == '=');
        len = sm4_ecb(key, 0, cipher, len, dec_output);
        dec_output[len > 0 ? len : 0] = '\0';
    }
    free(cipher);
}
