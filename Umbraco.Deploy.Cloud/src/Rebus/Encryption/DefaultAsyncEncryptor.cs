/*
 * Adapts a synchronous IEncryptor to IAsyncEncryptor. Each call runs the encryptor inline and
 * wraps the result in an already-completed task, so exceptions are thrown by the call itself
 * rather than stored in the task.
 */
using System.Threading.Tasks;

namespace Rebus.Encryption
{
	class DefaultAsyncEncryptor : IAsyncEncryptor
	{
		readonly IEncryptor _encryptor;

		public DefaultAsyncEncryptor(IEncryptor encryptor)
		{
			_encryptor = encryptor;
		}

		public string ContentEncryptionValue
		{
			get { return _encryptor.ContentEncryptionValue; }
		}

		public Task<byte[]> Decrypt(EncryptedData encryptedData)
		{
			return Task.FromResult(_encryptor.Decrypt(encryptedData));
		}

		public Task<EncryptedData> Encrypt(byte[] bytes)
		{
			return Task.FromResult(_encryptor.Encrypt(bytes));
		}
	}
}
