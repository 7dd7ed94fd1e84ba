using System.Linq.Expressions;
using System.Reflection;

namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentConfiguration
{
    public static DocumentConfiguration<T> Create<T>() where T : class => new();
}

/// <summary>
/// How one .NET type is stored as a document: its type name, the computed columns, and where its
/// content comes from. Without <see cref="SetContent"/> the whole object is stored as JSON.
/// </summary>
public class DocumentConfiguration<T> where T : class
{
    internal string DocumentType { get; private set; } = typeof(T).Name;
    internal Func<T, string> GetId { get; private set; } = _ => throw new InvalidOperationException($"No id is configured for {typeof(T).Name}.");
    internal Func<T, string?> GetIndex { get; private set; } = _ => null;
    internal Func<T, string?> GetOwner { get; private set; } = _ => null;
    internal Func<T, string?>? GetTimestamp { get; private set; }
    internal Func<string?, string>? NextTimestamp { get; private set; }
    internal Func<T, DateTime?>? GetUpdatedUtcTime { get; private set; }
    internal bool UseCurrentTimeOnSave { get; private set; } = true;
    internal Func<T, string?>? GetContent { get; private set; }
    internal Action<T, string?>? SetContentValue { get; private set; }
    internal Func<T, DocumentMetadata, T>? UpdateDocumentMetadata { get; private set; }

    public DocumentConfiguration<T> SetDocumentType(string documentType)
    {
        DocumentType = documentType;
        return this;
    }

    public DocumentConfiguration<T> SetComputedId(Func<T, string> getId)
    {
        GetId = getId;
        return this;
    }

    public DocumentConfiguration<T> SetComputedIndex(Func<T, string?> getIndex)
    {
        GetIndex = getIndex;
        return this;
    }

    public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> getOwner)
    {
        GetOwner = getOwner;
        return this;
    }

    /// <summary>
    /// Turns on optimistic concurrency: an update must carry the stored timestamp, and the next
    /// timestamp is computed from the stored one.
    /// </summary>
    public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> getTimestamp, Func<string?, string> nextTimestamp)
    {
        GetTimestamp = getTimestamp;
        NextTimestamp = nextTimestamp;
        return this;
    }

    /// <summary>
    /// With useCurrentTimeOnSave the store writes the current time, otherwise the document's own.
    /// </summary>
    public DocumentConfiguration<T> SetUpdatedUtcTime(Func<T, DateTime?> getUpdatedUtcTime, bool useCurrentTimeOnSave)
    {
        GetUpdatedUtcTime = getUpdatedUtcTime;
        UseCurrentTimeOnSave = useCurrentTimeOnSave;
        return this;
    }

    /// <summary>
    /// Stores the given property as the content; reading creates the object and sets it back.
    /// </summary>
    public DocumentConfiguration<T> SetContent(Expression<Func<T, string?>> content)
    {
        GetContent = content.Compile();
        var property = (PropertyInfo)((MemberExpression)content.Body).Member;
        SetContentValue = (document, value) => property.SetValue(document, value);
        return this;
    }

    /// <summary>
    /// Fills the values that live in the metadata (owner, index, timestamp) into a read document.
    /// </summary>
    public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
    {
        UpdateDocumentMetadata = updateDocumentMetadata;
        return this;
    }
}
