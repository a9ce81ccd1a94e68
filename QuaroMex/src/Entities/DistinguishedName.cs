/*
 * Splits a distinguished name string, such as a certificate subject, into ordered name/value
 * parts. Parse walks the string one character at a time. It switches from a name buffer to a value
 * buffer on '=' and emits a Part on each unquoted ',' and once more at the end. Part is an
 * immutable struct that carries the name, the value and a zero-based position, and it compares
 * names without regard to case.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Text;
using Newtonsoft.Json;

namespace QuaroMex.Entities
{
    public class DistinguishedName
    {
        public struct Part
        {
            public Part(string name, string value, int index = -1)
            {
                // Assigning default first is required so the struct is fully initialized before
                // its auto-property setters run.
                this = default(Part);
                Name = name;
                Value = value;
                Index = index;
            }

            [JsonProperty("name")]
            public string Name { get; private set; }

            [JsonProperty("value")]
            public string Value { get; private set; }

            /// <summary>
            /// The part's position in the parsed string, counted from 0; -1 when the part is built
            /// without one.
            /// </summary>
            [JsonProperty("index")]
            public int Index { get; private set; }

            public bool IsNamed(string name)
            {
                return String.Equals(name, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Parses the distinguished name(dn) string to create an IEnumerable of DistinguishedName.Part.
        /// </summary>
        /// <remarks>
        /// This function reads 1 char at a time, continuously adding to the current name part until an equal sign "=" is detected.
        /// After detecting an "=" it then later on reads the character into the value part, until it detects a comma.
        /// </remarks>
        public static IEnumerable<Part> Parse(string dn)
        {
            // Example: O="Acme, Inc", C=US yields (O, Acme, Inc, 0) and (C, US, 1). The quotes are
            // dropped and the comma inside them stays in the value.
            var index = 0;
            var partIndex = -1;
            var inNamePart = true;
            var isQuote = false;

            var namePart = new StringBuilder();
            var valuePart = new StringBuilder();

            // Because this method is an iterator, a null dn throws only when enumeration begins,
            // not when Parse is called.
            while (index < dn.Length)
            {
                var c = dn[index++];

                // Quotes toggle quoting only inside a value and are not copied. While quoting is
                // on, '=', ',' and '\' are taken literally.
                if (!inNamePart && c == '"')
                {
                    isQuote = !isQuote;
                    continue;
                }

                if (!isQuote)
                {
                    // The backslash and the character after it both go to the value buffer, so
                    // escapes are kept rather than decoded.
                    if (c == '\\')
                    {
                        valuePart.Append(c);
                        if (index < dn.Length)
                        {
                            valuePart.Append(dn[index++]);
                        }
                        continue;
                    }

                    if (c == '=')
                    {
                        inNamePart = false;
                        isQuote = false;
                        continue;
                    }

                    if (c == ',')
                    {
                        inNamePart = true;
                        yield return new Part(namePart.ToString(), valuePart.ToString(), ++partIndex);
                        isQuote = false;
                        namePart.Clear();
                        valuePart.Clear();
                        continue;
                    }
                }

                // Skips leading whitespace of a name, such as the space after a comma. Whitespace
                // inside or at the end of a value is kept.
                if (inNamePart && namePart.Length == 0 && Char.IsWhiteSpace(c))
                    continue;

                if (inNamePart)
                {
                    namePart.Append(c);
                    continue;
                }

                valuePart.Append(c);
            }

            // The last part is always emitted, so an empty string yields one part with an empty
            // name and value at index 0.
            yield return new Part(namePart.ToString(), valuePart.ToString(), ++partIndex);
        }
    }
}
