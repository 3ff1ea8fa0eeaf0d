/*
 * The three result-code strings: no errors, warning and error.
 */
namespace validator
{
    public class ValidationResultTypes
    {
        public const string NOERRORS = "БЕЗ ОШИБОК";
        public const string ALERT = "ПРЕДУПРЕЖДЕНИЕ";
        public const string ERROR = "ОШИБКА";

    }
}
