using System.Linq;
using System.Text;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Escaping for LDAP strings that are built into a filter or an ADSI DN rather than
    /// passed as a parameter.
    /// </summary>
    public static class LdapEscaping
    {
        /// <summary>
        /// Escapes the RDN value of an ADSI provider path (LDAP) for DirectoryEntry /
        /// DirectorySearcher, per RFC 4514.
        /// </summary>
        /// <param name="value">An unescaped RDN value; may be null.</param>
        /// <returns>The value ready to concatenate into an "LDAP://" path, or null if <paramref name="value"/> is null.</returns>
        public static string EscapeAdsPathRdnValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // The capacity is only a starting size; every escaped character adds at least one
            // more.
            var builder = new StringBuilder(value.Length);

            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // Each character is escaped by its position and kind. Example: " a#b " becomes "\
                // a#b\ " and "#x" becomes "\#x".
                switch (c)
                {
                    case '"':
                    case '+':
                    case ',':
                    // '/' is not special in RFC 4514, but it separates parts of an ADSI path, so
                    // it is escaped too.
                    case '/':
                    case ';':
                    case '<':
                    case '=':
                    case '>':
                    case '\\':
                        builder.Append('\\').Append(c);
                        break;
                    case '#':
                        // '#' is special only as the first character, where it would mark a
                        // hex-encoded value.
                        if (i == 0)
                        {
                            builder.Append('\\');
                        }

                        builder.Append(c);
                        break;
                    case ' ':
                        // Only leading and trailing spaces are escaped, since those would be
                        // trimmed. A value of a single space takes one escape.
                        if (i == 0 || i == value.Length - 1)
                        {
                            builder.Append('\\');
                        }

                        builder.Append(c);
                        break;
                    case '\0':
                        // NUL cannot appear literally, so it is written as a hex pair.
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Escapes an LDAP search-filter value (RFC 4515) for DirectorySearcher filter strings.
        /// </summary>
        /// <param name="value">An unescaped filter value; may be null.</param>
        /// <returns>The value ready to concatenate into a filter, or null if <paramref name="value"/> is null.</returns>
        public static string EscapeSearchFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            var builder = new StringBuilder(value.Length);

            // Escapes use the hex form, so "a*(b)" becomes "a\2a\28b\29".
            foreach (var c in value)
            {
                switch (c)
                {
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    case '\\':
                        // The backslash is escaped first in effect, so escape sequences already in
                        // the input stay literal.
                        builder.Append("\\5c");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
