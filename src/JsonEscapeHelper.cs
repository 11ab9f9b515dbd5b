using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zalrotor.Pos.Extension.ReceiptHero
{
    public static class JsonEscapeHelper
    {
        public static string EscapeJson(this string input)
        {
            // Double quotes are replaced with single quotes; backslashes and control characters
            // are escaped. Null stays null.
            return input == null ? null : JsonEncodedText.Encode(input.Replace("\"", "'"), JavaScriptEncoder.UnsafeRelaxedJsonEscaping).Value;
        }
    }
}
