/*
 * Appends the error code in brackets, e.g. "Timeout[Azure42]".
 */
namespace Garverio.Azure
{
    internal class ErrorHelper
    {
		protected internal static string PrintKeyAndMessage(string errorCode, string error)
		{
			return error+"[Azure"+errorCode+"]";
		}
    }
}
