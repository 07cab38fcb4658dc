/*
 * Declares task-returning encryption and decryption, plus the content-encryption value the
 * encryptor reports.
 */
using System.Threading.Tasks;

namespace Rebus.Encryption
{
	interface IAsyncEncryptor
	{
		string ContentEncryptionValue { get; }

		Task<byte[]> Decrypt(EncryptedData encryptedData);

		Task<EncryptedData> Encrypt(byte[] bytes);
	}
}
