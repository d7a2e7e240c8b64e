using Dalvodor.Windows.ClientGate.Domain.Ledger;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>The entity an account operates on and whether the person must choose between several.</summary>
public sealed record EntityChoice(LegalEntity? Entity, bool NeedsChoice);

/// <summary>Resolves an account's entities into a single chosen entity where that is safe.</summary>
public static class EntityScope
{
    /// <summary>
    /// Chooses the entity from an account's entity list. One or none resolves
    /// silently; several resolve to the remembered entity when it names one of
    /// them, and otherwise ask which company this person wants.
    /// </summary>
    public static EntityChoice Resolve(IReadOnlyList<LegalEntity> entities, Guid? remembered)
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (entities.Count == 0)
        {
            // No entities resolves to no entity without asking. The caller must cope with a null
            // Entity.
            return new EntityChoice(null, NeedsChoice: false);
        }

        if (entities.Count == 1)
        {
            return new EntityChoice(entities[0], NeedsChoice: false);
        }

        // The remembered id is only consulted when there are several entities. An id that names
        // none of them, or no id at all, makes the person choose.
        LegalEntity? chosen = remembered is { } id ? entities.FirstOrDefault(entity => entity.LegalEntityId == id) : null;
        return chosen is { } match
            ? new EntityChoice(match, NeedsChoice: false)
            : new EntityChoice(null, NeedsChoice: true);
    }
}
