using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Home;

/// <summary>How strongly an attention item asks for the reader's eye.</summary>
public enum AttentionTone
{
    /// <summary>
    /// The order does not rank the tones, since Info comes after Critical.
    /// </summary>
    Warning,
    Critical,
    Info,
}

/// <summary>Where an attention item leads.</summary>
public enum HomeTarget
{
    Stock,
    Purchases,
    Sales,
    Money,
    Boms,
    Company,
    Masters,
}
