namespace Zalrotor.Pos.Extension.ReceiptHero
{
    public static class JsonEscapeHelper
    {
        public static string EscapeJson(this string input)
        {
            // Only double quotes are replaced, with single quotes; backslashes and control
            // characters pass through unchanged. Null stays null.
            return input?.Replace("\"", "'");
        }
    }
}
