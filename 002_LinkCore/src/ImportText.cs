/*
 * Turns an import exception into the text shown to the user: a ProfileImportException keeps its
 * own message, known network, encoding and file errors get fixed wording, and anything else gets a
 * general one.
 */
using System.Net.Http;
using System.Text;

namespace Link.Core;

/// <summary>
/// The messages import failures show to the user.
/// </summary>
public static class ImportText
{
    /// <summary>
    /// Arms are tried in order, and the first match wins; an HttpClient timeout arrives as a
    /// TaskCanceledException, which the OperationCanceledException arm catches.
    /// </summary>
    public static string ErrorMessage(Exception error) => error switch
    {
        ProfileImportException => error.Message,
        OperationCanceledException => "Сервер подписки не ответил вовремя. Проверьте интернет и другие VPN.",
        HttpRequestException => "Не удалось загрузить подписку. Проверьте интернет, ссылку и другие VPN.",
        DecoderFallbackException => "Подписка не в кодировке UTF-8.",
        UnauthorizedAccessException or IOException => "Не удалось прочитать файл. Проверьте, что он доступен.",
        _ => "Импорт не завершён. Проверьте ссылку и содержимое конфигурации."
    };
}
