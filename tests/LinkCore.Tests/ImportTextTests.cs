/*
 * Checks that ImportText.ErrorMessage maps each kind of import failure to a Russian message, while
 * a ProfileImportException keeps its own text.
 */
using System.Net.Http;
using System.Text;
using Link.Core;
using Xunit;

namespace LinkCore.Tests;

public sealed class ImportTextTests
{
    public static TheoryData<Exception, string> Errors => new()
    {
        { new ProfileImportException("В .conf нет раздела [Peer]."), "В .conf нет раздела [Peer]." },
        { new TaskCanceledException(), "не ответил вовремя" },
        { new HttpRequestException("refused"), "Не удалось загрузить подписку" },
        { new DecoderFallbackException(), "не в кодировке UTF-8" },
        { new FileNotFoundException(), "Не удалось прочитать файл" },
        { new InvalidOperationException(), "Импорт не завершён" },
    };

    /// <summary>
    /// Contains rather than Equal: the message for each failure only has to include the expected
    /// phrase.
    /// </summary>
    [Theory, MemberData(nameof(Errors))]
    public void Each_failure_gets_a_russian_message_and_import_errors_keep_their_own(Exception error, string message) =>
        Assert.Contains(message, ImportText.ErrorMessage(error));
}
