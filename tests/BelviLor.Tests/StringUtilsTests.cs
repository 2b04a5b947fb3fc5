/*
 * Checks that StringUtils builds a display name from a login and strips a question echoed at the
 * end of an answer.
 */
using BelviLor.Core.Utils;
using Xunit;

public class StringUtilsTests
{
    /// <summary>
    /// The rows expect dots and underscores to split words, the part after @ to be dropped, each
    /// word to be capitalised, and a blank login to give "".
    /// </summary>
    [Theory]
    [InlineData("joao.silva", "Joao Silva")]
    [InlineData("MARIA_souza@empresa.com", "Maria Souza")]
    [InlineData("  ", "")]
    public void ToDisplayNameBuildsTheNameFromTheLogin(string login, string esperado)
    {
        Assert.Equal(esperado, StringUtils.ToDisplayName(login));
    }

    /// <summary>
    /// The trailing text is removed only when something comes before it; text equal to it, or not
    /// ending in it, comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Resposta completa. Qual o prazo?", "Qual o prazo?", "Resposta completa.")]
    [InlineData("Qual o prazo?", "Qual o prazo?", "Qual o prazo?")]
    [InlineData("Resposta sem eco.", "Qual o prazo?", "Resposta sem eco.")]
    public void StripTrailingSubstringRemovesTheEchoedQuestionOnly(string texto, string fim, string esperado)
    {
        Assert.Equal(esperado, StringUtils.StripTrailingSubstring(texto, fim));
    }
}
