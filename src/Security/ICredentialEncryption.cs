/*
 * A pair of string transforms: Encrypt from plaintext, Decrypt from ciphertext.
 */
namespace EvraNix.Ide.Security;

public interface ICredentialEncryption
{
    string Encrypt(string plaintext);
    string Decrypt(string ciphertext);
}
