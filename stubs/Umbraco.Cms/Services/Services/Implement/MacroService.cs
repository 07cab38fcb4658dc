// Stand-in for the host CMS: the macro service, kept in cmsMacro and cmsMacroProperty.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IMacroService"/>: a macro is a cmsMacro row, its parameters cmsMacroProperty rows.
    /// </summary>
    public class MacroService : IMacroService
    {
        private readonly IScopeProvider _scopeProvider;

        public MacroService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public static event TypedEventHandler<IMacroService, SaveEventArgs<IMacro>> Saved;

        public static event TypedEventHandler<IMacroService, DeleteEventArgs<IMacro>> Deleted;

        /// <summary>
        /// Gets the macros of the given ids, or every macro when none is given.
        /// </summary>
        public IEnumerable<IMacro> GetAll(params int[] ids)
            => Get(string.Empty).Where(x => ids == null || ids.Length == 0 || ids.Contains(x.Id)).ToList();

        public IMacro GetById(int id) => Get("WHERE id = @0", id).FirstOrDefault();

        public IMacro GetById(Guid id) => Get("WHERE uniqueId = @0", id).FirstOrDefault();

        public IMacro GetByAlias(string alias) => Get("WHERE macroAlias = @0 COLLATE NOCASE", alias).FirstOrDefault();

        /// <summary>
        /// Saves a macro and its parameters; raises <see cref="Saved"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">Another macro has the alias.</exception>
        public void Save(IMacro macro, int userId = -1)
        {
            if (macro == null) throw new ArgumentNullException(nameof(macro));
            if (string.IsNullOrWhiteSpace(macro.Alias)) throw new ArgumentException("Cannot save a macro without an alias.", nameof(macro));

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (macro.Key == Guid.Empty) macro.Key = Guid.NewGuid();
                var dto = (macro.HasIdentity ? db.SingleOrDefault<MacroDto>("SELECT * FROM cmsMacro WHERE id = @0", macro.Id) : null)
                    ?? db.SingleOrDefault<MacroDto>("SELECT * FROM cmsMacro WHERE uniqueId = @0", macro.Key)
                    ?? new MacroDto();
                if (db.Fetch<MacroDto>("SELECT * FROM cmsMacro WHERE macroAlias = @0 COLLATE NOCASE", macro.Alias).Any(x => x.Id != dto.Id))
                    throw new InvalidOperationException($"A macro with alias \"{macro.Alias}\" already exists.");

                dto.UniqueId = macro.Key;
                dto.Alias = macro.Alias;
                dto.Name = macro.Name;
                dto.UseInEditor = macro.UseInEditor;
                dto.RefreshRate = macro.CacheDuration;
                dto.CacheByPage = macro.CacheByPage;
                dto.CachePersonalized = macro.CacheByMember;
                dto.DontRender = macro.DontRender;
                dto.MacroSource = macro.MacroSource;
                dto.MacroType = (int) macro.MacroType;
                if (dto.Id == 0)
                    db.Insert(dto);
                else
                    db.Update(dto);
                macro.Id = dto.Id;
                macro.UpdateDate = DateTime.Now;

                var rows = db.Fetch<MacroPropertyDto>("SELECT * FROM cmsMacroProperty WHERE macro = @0", dto.Id);
                var kept = new List<int>();
                foreach (var property in macro.Properties.Values)
                {
                    if (property.Key == Guid.Empty) property.Key = Guid.NewGuid();
                    var row = rows.FirstOrDefault(x => property.Id != 0 && x.Id == property.Id)
                        ?? rows.FirstOrDefault(x => x.UniqueId == property.Key)
                        ?? new MacroPropertyDto { Macro = dto.Id };
                    row.UniqueId = property.Key;
                    row.Alias = property.Alias;
                    row.Name = property.Name ?? property.Alias;
                    row.SortOrder = property.SortOrder;
                    row.EditorAlias = property.EditorAlias ?? string.Empty;
                    if (row.Id == 0)
                        db.Insert(row);
                    else
                        db.Update(row);
                    property.Id = row.Id;
                    kept.Add(row.Id);
                }

                foreach (var row in rows.Where(x => !kept.Contains(x.Id)))
                    db.Delete(row);

                // Only Saved is raised here, and userId goes unused. Umbraco first raises a
                // cancellable Saving event, and cancelling it stops the save.
                NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IMacro>(macro, false), nameof(Saved));
                scope.Complete();
            }
        }

        /// <summary>
        /// Gets the macros of a where clause (on cmsMacro), with their parameters.
        /// </summary>
        private List<IMacro> Get(string where, params object[] args)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var properties = db.Fetch<MacroPropertyDto>("SELECT * FROM cmsMacroProperty ORDER BY macroPropertySortOrder, id").ToLookup(x => x.Macro);
                var macros = db.Fetch<MacroDto>("SELECT * FROM cmsMacro " + where + " ORDER BY id", args)
                    .Select(dto =>
                    {
                        var macro = new Macro(dto.Alias, dto.Name, dto.MacroSource, (MacroTypes) dto.MacroType,
                            dto.CacheByPage, dto.CachePersonalized, dto.DontRender, dto.UseInEditor, dto.RefreshRate)
                        {
                            Id = dto.Id,
                            Key = dto.UniqueId
                        };
                        foreach (var property in properties[dto.Id])
                            macro.Properties.Add(new MacroProperty(property.Alias, property.Name, property.SortOrder, property.EditorAlias) { Id = property.Id, Key = property.UniqueId });
                        return (IMacro) macro;
                    })
                    .ToList();
                scope.Complete();
                return macros;
            }
        }
    }
}
