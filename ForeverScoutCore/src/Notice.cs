namespace ForeverScout.Core;

/// <summary>A card shown to the user; <see cref="Warning"/> marks it as a problem rather than a hint.</summary>
public sealed record Notice(string Title, string Body, bool Warning = false);
