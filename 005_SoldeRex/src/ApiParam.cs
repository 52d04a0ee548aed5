/*
 * A name and value pair used for one request header or body parameter.
 */
namespace SoldeRex
{
    public class ApiParam
    {

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
