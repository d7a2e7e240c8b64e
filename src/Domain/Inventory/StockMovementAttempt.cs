using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// Keeps one movement's identity with one exact posting body while its outcome is unconfirmed.
/// </summary>
/// <remarks>
/// A fresh identity per failed attempt would post the same movement repeatedly. The saved request
/// is kept separate from edits made after the interruption so the clerk can retry what was actually
/// attempted, and another movement cannot be started until this one is confirmed.
/// </remarks>
internal sealed class StockMovementAttempt
{
    private NewMovement? movement;
    private string? body;

    internal bool Unconfirmed { get; private set; }
    internal NewMovement? Pending => Unconfirmed ? movement : null;

    internal (NewMovement? Movement, string? Blocked) Prepare(NewMovement draft)
    {
        // MovementId is blanked before serialising, so two drafts compare on their details alone.
        // A draft with a new id but the same details counts as the same request.
        var requestBody = JsonSerializer.Serialize(draft with { MovementId = Guid.Empty }, CellClient.Json);
        // While the result is unconfirmed, only a body identical to the saved one gets through.
        if (Unconfirmed && body != requestBody)
        {
            return (null, "The previous result is unconfirmed. Restore its details and retry the same action before starting another movement.");
        }

        // When the details are unchanged, the saved movement, with its first id, is returned
        // instead of the new draft.
        if (body != requestBody || movement is null)
        {
            movement = draft;
            body = requestBody;
        }

        return (movement, null);
    }

    internal void Answer(bool unconfirmed)
    {
        Unconfirmed = unconfirmed;
        // Only a confirmed outcome clears the saved request, so the next draft gets its own
        // identity.
        if (!unconfirmed)
        {
            movement = null;
            body = null;
        }
    }
}
