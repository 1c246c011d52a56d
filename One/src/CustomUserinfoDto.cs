/*
 * Pairs a field label with its value. With no JSON attributes, Newtonsoft uses the property names
 * as keys.
 */
using Newtonsoft.Json;

namespace One
{
    public class CustomUserinfoDto
    {
        public string FieldLabel { get; set; }

        public string FieldValue { get; set; }
    }
}
