namespace ZalvaRel;

/// <summary>
/// A file staged into the chat and queued for the next prompt. <see cref="Name"/> is
/// what gets shown, <see cref="Path"/> is where the file lives, and <see cref="IsImage"/> marks image files.
/// </summary>
public record AiPending(string Path, string Name, bool IsImage);
