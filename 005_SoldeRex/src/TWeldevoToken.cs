/*
 * Holds one cached token, its type and access string, which are joined into the Authorization
 * header.
 */
namespace SoldeRex
{
    public class TWeldevoToken
    {
        public string TokenType { get; set; }
        public string TokenAccess { get; set; }
    }
}
