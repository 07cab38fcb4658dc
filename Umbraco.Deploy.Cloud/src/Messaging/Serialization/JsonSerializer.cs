namespace Umbraco.Deploy.Cloud.Messaging.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Rebus.Messages;
    using Rebus.Serialization;

    /// <summary>
    /// Bus serializer that writes message bodies as JSON with their type names, where the added name
    /// resolvers decide how a type is named (see <see cref="NonDefaultSerializationBinder"/>).
    /// </summary>
    internal class JsonSerializer : ISerializer
    {
        private const string JsonUtf8ContentType = "application/json;charset=utf-8";

        private readonly NonDefaultSerializationBinder _binder = new NonDefaultSerializationBinder();
        private readonly JsonSerializerSettings _settings;

        public JsonSerializer()
        {
            _settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.All,
                SerializationBinder = _binder
            };
        }

        /// <summary>
        /// Adds a resolver that names a type when it is written. A null answer leaves the type to the next
        /// resolver, and then to Json.NET's default naming.
        /// </summary>
        public void AddNameResolver(Func<Type, TypeDescriptor> resolve)
        {
            _binder.Add(resolve);
        }

        public Task<TransportMessage> Serialize(Message message)
        {
            var json = JsonConvert.SerializeObject(message.Body, _settings);
            var headers = new Dictionary<string, string>(message.Headers)
            {
                [Headers.ContentType] = JsonUtf8ContentType
            };

            return Task.FromResult(new TransportMessage(headers, Encoding.UTF8.GetBytes(json)));
        }

        public Task<Message> Deserialize(TransportMessage transportMessage)
        {
            var json = Encoding.UTF8.GetString(transportMessage.Body);
            var body = JsonConvert.DeserializeObject(json, _settings);

            return Task.FromResult(new Message(new Dictionary<string, string>(transportMessage.Headers), body));
        }
    }
}
