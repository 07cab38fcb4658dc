// Stand-in for the host CMS: the key-value service, kept in the umbracoKeyValue table.
using System;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IKeyValueService"/> over the umbracoKeyValue table.
    /// </summary>
    public class KeyValueService : IKeyValueService
    {
        private readonly IScopeProvider _scopeProvider;

        public KeyValueService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public string GetValue(string key)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var dto = scope.Database.SingleOrDefault<KeyValueDto>("SELECT * FROM umbracoKeyValue WHERE [key] = @0", key);
                scope.Complete();
                return dto?.Value;
            }
        }

        public void SetValue(string key, string value)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var dto = new KeyValueDto { Key = key, Value = value, Updated = DateTime.Now };
                if (scope.Database.Execute("UPDATE umbracoKeyValue SET value = @0, updated = @1 WHERE [key] = @2", value, dto.Updated, key) == 0)
                    scope.Database.Insert(dto);
                scope.Complete();
            }
        }
    }
}
