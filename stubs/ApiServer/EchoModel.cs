// Stand-in for the AI model behind the team server. It is not a language model: it answers in Markdown
// from what it was sent (the question's text, the attached file's name and size), so that the client's
// streaming, history and quota can run here.
namespace ApiServer;

static class EchoModel
{
    public static string Answer(string model, string text, string fileName, long fileSize)
    {
        var lines = new List<string> { $"## {model}（本地替身）", "", $"- 问题共 **{text.Length}** 个字" };
        if (fileName.Length > 0) lines.Add($"- 附件：`{fileName}`，{fileSize} 字节");
        if (text.Trim().Length > 0) lines.AddRange(new[] { "", "你的问题原文：", "```", text, "```" });
        return string.Join("\n", lines);
    }

    /// The answer in small pieces, as a model streams it.
    public static IEnumerable<string> Pieces(string answer) => answer.Chunk(12).Select(c => new string(c));

    /// What a turn costs against the daily quota.
    public static long Tokens(string text, string answer) => text.Length + answer.Length;
}
