namespace HookshotBuilder;

/// <summary>A language with its string table.</summary>
internal sealed record Language(string Code, string Name, string[] Text);
