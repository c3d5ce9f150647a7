/*
 * Creates TextNodes and maps RichTextElement types to node kinds. GetNodeKind first reads a
 * process-wide cache keyed by element type that is valid for one registry version, then asks the
 * kind registry for an exact match, and otherwise picks a kind with a type-pattern switch. Only
 * switch results are written to the cache, by copying the dictionary under a lock and publishing
 * the copy, so readers never take the lock. CreateDocument wraps an element in a node and builds a
 * document around that node.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls.Documents.TextModel;

namespace Avalonia.Controls.Documents;

internal static class TextNodeFactory
{
    internal static TextNode CreateRoot()
    {
        return new TextNode(TextDocumentNodeKind.Document, TextLengthInfo.Empty);
    }

    internal static TextNode CreateNode(TextDocumentNodeKind kind, int offset, int length)
    {
        return new TextNode(kind, new TextLengthInfo(offset, length));
    }

    internal static TextNode CreateElementNode(RichTextElement element, TextLengthInfo position)
    {
        var node = new TextNode(GetNodeKind(element), position);
        node.SetOwner(element);
        return node;
    }

    internal static TextDocumentNodeKind GetNodeKind(RichTextElement element)
    {
        var elementType = element.GetType();

        var registryVersion = TextDocumentNodeKind.RegistryVersion;
        // The version is checked first, so entries cached under an older registry version are
        // ignored.
        if (Volatile.Read(ref s_nodeKindCacheVersion) == registryVersion
            && Volatile.Read(ref s_nodeKindCache).TryGetValue(elementType, out var cachedKind))
        {
            return cachedKind;
        }

        // Exact registry hits are returned without being cached.
        if (TextDocumentNodeKind.TryGetKind(elementType, out var exactKind))
        {
            return exactKind;
        }

        // Arms are tested in order, so a type that fits several arms gets the first; a type that
        // fits none becomes Span.
        var kind = element switch
        {
            Paragraph => TextDocumentNodeKind.Paragraph,
            RichRun => TextDocumentNodeKind.Run,
            RichLineBreak => TextDocumentNodeKind.LineBreak,
            RichBold => TextDocumentNodeKind.Bold,
            RichItalic => TextDocumentNodeKind.Italic,
            RichUnderline => TextDocumentNodeKind.Underline,
            RichSuperscript => TextDocumentNodeKind.Superscript,
            RichSubscript => TextDocumentNodeKind.Subscript,
            RichHyperlink => TextDocumentNodeKind.Hyperlink,
            RichInlineUIContainer => TextDocumentNodeKind.InlineUIContainer,
            RichSpan => TextDocumentNodeKind.Span,
            BlockUIContainer => TextDocumentNodeKind.BlockUIContainer,
            ListItem => TextDocumentNodeKind.ListItem,
            List => TextDocumentNodeKind.List,
            TableCell => TextDocumentNodeKind.TableCell,
            TableRow => TextDocumentNodeKind.TableRow,
            TableRowGroup => TextDocumentNodeKind.TableRowGroup,
            Table => TextDocumentNodeKind.Table,
            Section => TextDocumentNodeKind.Section,
            Block => TextDocumentNodeKind.Block,
            _ => TextDocumentNodeKind.Span,
        };

        // Write-time immutable-swap so concurrent reader sees only a fully-
        // initialized dictionary.
        lock (s_nodeKindCacheLock)
        {
            var currentDict = s_nodeKindCache;
            var currentVersion = TextDocumentNodeKind.RegistryVersion;

            // The registry changed since the last write, so entries from the old version are
            // discarded.
            if (s_nodeKindCacheVersion != currentVersion)
            {
                currentDict = new Dictionary<Type, TextDocumentNodeKind>();
            }

            // Another thread may have added this type while this one was outside the lock.
            if (currentDict.TryGetValue(elementType, out var existing))
            {
                return existing;
            }

            // The registry changed since the first read, so it is asked again, letting the cache
            // under the new version hold the registered kind rather than the switch result.
            if (currentVersion != registryVersion && TextDocumentNodeKind.TryGetKind(elementType, out var lateKind))
            {
                kind = lateKind;
            }

            var newDict = new Dictionary<Type, TextDocumentNodeKind>(currentDict)
            {
                [elementType] = kind
            };
            // The published dictionary is never changed afterwards; later writes replace it with a
            // fresh copy.
            Volatile.Write(ref s_nodeKindCache, newDict);
            Volatile.Write(ref s_nodeKindCacheVersion, currentVersion);
        }
        return kind;
    }

    internal static TextDocument CreateDocument(RichTextElement element)
    {
        // The same node is given to the TextDocument constructor and then to AppendNode along with
        // the element.
        var node = CreateElementNode(element, TextLengthInfo.Empty);
        var doc = new TextDocument(node);
        doc.AppendNode(node, element);
        return doc;
    }

    internal static TextDocument CreateDocumentFor(RichTextElement element)
    {
        return CreateDocument(element);
    }

    // Readers use Volatile.Read on the cache fields without taking the lock;
    // writers swap in a new immutable dictionary under the lock.
    private static readonly object s_nodeKindCacheLock = new();
    /// <summary>
    /// The cache counts as valid only while this equals the registry's current version.
    /// </summary>
    private static int s_nodeKindCacheVersion = -1;
    private static Dictionary<Type, TextDocumentNodeKind> s_nodeKindCache = new();
}
