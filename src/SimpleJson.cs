/*
 * Minimal reflection-based JSON writer and reader. ToJson walks a value recursively and writes
 * null, strings, booleans, numbers in invariant culture, IList items as arrays, and any other
 * object as its non-null public instance fields. FromJson pulls one token at a time with NextToken
 * and lets ParseValue build the requested type: it fills public fields by name, creates lists or
 * arrays by element type, and skips unknown keys with SkipValue. All of these share the index
 * passed by ref, so each call resumes exactly where the previous one stopped. Properties are
 * neither written nor read.
 */
using MelonLoader;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class SimpleJson
{
    /// <summary>
    /// Kinds of token produced by NextToken; only String and Number carry text in Token.str.
    /// </summary>
    private enum TokenType
    {
        CurlyOpen, CurlyClose,
        SquareOpen, SquareClose,
        Colon, Comma,
        String, Number,
        True, False, Null
    }

    private struct Token
    {
        public TokenType type;
        public string str;
    }

    public static string ToJson(object obj)
    {
        StringBuilder sb = new StringBuilder();
        WriteValue(obj, sb);
        return sb.ToString();
    }

    /// <summary>
    /// T needs a parameterless constructor because ParseValue builds objects with
    /// Activator.CreateInstance. Only the first complete value is parsed, and any text after it is
    /// ignored.
    /// </summary>
    public static T FromJson<T>(string json) where T : new()
    {
        // A comma between digits right after a key's colon becomes '.', so "x":1,5 reads as 1.5;
        // lists keep their commas, and so do names such as "b1,2.png".
        json = Regex.Replace(json, @"(?<=:\s*-?\d+),(?=\d)", ".");
        int idx = 0;
        var tok = NextToken(json, ref idx);
        return (T)ParseValue(tok, ref idx, json, typeof(T));
    }

    /// <summary>
    /// Checks run in a fixed order: null, string, bool, numeric, IList, then any object. A string
    /// is therefore never written as an object with fields, and arrays, which implement IList, come
    /// out as JSON arrays.
    /// </summary>
    private static void WriteValue(object obj, StringBuilder sb)
    {
        // null
        if (obj == null)
        {
            sb.Append("null");
            return;
        }

        // string
        if (obj is string s)
        {
            sb.Append('"').Append(Escape(s)).Append('"');
            return;
        }

        // bool
        if (obj is bool b)
        {
            sb.Append(b ? "true" : "false");
            return;
        }

        // any numeric type
        if (IsNumeric(obj))
        {
            // float/double/decimal → always use '.' decimal point
            if (obj is float || obj is double || obj is decimal)
                sb.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
            else
                // integers (int, long, byte, …) can append directly
                sb.Append(obj);
            return;
        }

        // list
        if (obj is System.Collections.IList list)
        {
            sb.Append('[');
            bool first = true;
            foreach (var item in list)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteValue(item, sb);
            }
            sb.Append(']');
            return;
        }

        // generic object → serialize only the public instance fields
        sb.Append('{');
        bool firstField = true;
        // Field names are written unescaped and in reflection order; the reader looks fields up by
        // name, so it does not depend on that order.
        foreach (var f in obj.GetType().GetFields(
                     BindingFlags.Public | BindingFlags.Instance))
        {
            var val = f.GetValue(obj);
            // Null fields are left out entirely, so reading the text back leaves them at whatever
            // the new object's constructor sets.
            if (val == null) continue;

            if (!firstField) sb.Append(',');
            firstField = false;

            // property name
            sb.Append('"').Append(f.Name).Append("\":");
            // property value
            WriteValue(val, sb);
        }
        sb.Append('}');
    }

    private static bool IsNumeric(object o)
    {
        return o is byte || o is sbyte
            || o is short || o is ushort
            || o is int || o is uint
            || o is long || o is ulong
            || o is float || o is double || o is decimal;
    }

    /// <summary>
    /// Only backslash, quote, newline and carriage return are escaped, and NextToken undoes exactly
    /// these four. Backslash is replaced first so the backslashes added for the other three are not
    /// doubled again.
    /// </summary>
    private static string Escape(string s)
    {
        return s
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r");
    }

    /// <summary>
    /// Skips whitespace, consumes exactly one token and leaves i just past it. Throws when only
    /// whitespace remains.
    /// </summary>
    private static Token NextToken(string j, ref int i)
    {
        while (i < j.Length && char.IsWhiteSpace(j[i])) i++;
        if (i >= j.Length) throw new Exception("Unexpected end of JSON");

        switch (j[i++])
        {
            case '{': return new Token { type = TokenType.CurlyOpen };
            case '}': return new Token { type = TokenType.CurlyClose };
            case '[': return new Token { type = TokenType.SquareOpen };
            case ']': return new Token { type = TokenType.SquareClose };
            case ':': return new Token { type = TokenType.Colon };
            case ',': return new Token { type = TokenType.Comma };
            case '"':
                var sb = new StringBuilder();
                while (i < j.Length && j[i] != '"')
                {
                    if (j[i] == '\\') { i++; if (i >= j.Length) break; var esc = j[i++]; sb.Append(esc == 'n' ? '\n' : esc == 'r' ? '\r' : esc); }
                    else sb.Append(j[i++]);
                }
                // Steps over the closing quote. An unterminated string simply ends at the end of
                // the text.
                i++;
                return new Token { type = TokenType.String, str = sb.ToString() };
            // Anything else is read as a bare word: the first character plus any following
            // letters, digits, signs, '.' and 'e'/'E'. The words true, false and null match
            // case-insensitively; every other word, including unknown letters, becomes a Number
            // token that ParseValue then tries to convert.
            default:
                int start = i - 1;
                while (i < j.Length && (char.IsLetter(j[i]) || "-+0123456789.eE".IndexOf(j[i]) >= 0)) i++;
                var word = j.Substring(start, i - start).Trim();
                if (word.Equals("true", StringComparison.OrdinalIgnoreCase)) return new Token { type = TokenType.True };
                if (word.Equals("false", StringComparison.OrdinalIgnoreCase)) return new Token { type = TokenType.False };
                if (word.Equals("null", StringComparison.OrdinalIgnoreCase)) return new Token { type = TokenType.Null };
                return new Token { type = TokenType.Number, str = word };
        }
    }

    /// <summary>
    /// tok has already been consumed and i points just past it. For '{' and '[' this method reads
    /// on up to and including the matching close token.
    /// </summary>
    private static object ParseValue(Token tok, ref int i, string j, Type targetType)
    {
        switch (tok.type)
        {
            case TokenType.String:
                // A string can only become a string or an enum field. Enum.Parse matches the
                // member name case-sensitively.
                if (targetType == typeof(string)) return tok.str;
                if (targetType.IsEnum) return Enum.Parse(targetType, tok.str);
                throw new Exception($"Cannot parse string to {targetType}");

            case TokenType.Number:
                // Normalize and force InvariantCulture
                string normalized = tok.str.Replace(',', '.');
                return Convert.ChangeType(normalized, targetType, CultureInfo.InvariantCulture);

            // Booleans are returned as they are, whatever targetType is; a field of another type
            // makes SetValue throw.
            case TokenType.True: return true;
            case TokenType.False: return false;
            case TokenType.Null: return null;

            case TokenType.CurlyOpen:
                {
                    // After '{', each pass reads a key, or an immediate '}' for an empty object,
                    // then its colon token and its value. The loop condition then reads the
                    // separator: ',' continues and '}' ends the object.
                    var obj = Activator.CreateInstance(targetType);
                    do
                    {
                        var key = NextToken(j, ref i);
                        if (key.type == TokenType.CurlyClose) break;
                        if (key.type != TokenType.String) throw new Exception("Expected property name");
                        var colon = NextToken(j, ref i); // :
                        // A key with no matching public field has its value skipped by SkipValue,
                        // which leaves the following ',' or '}' for the loop condition to read.
                        var field = targetType.GetField(key.str, BindingFlags.Public | BindingFlags.Instance);
                        if (field != null)
                        {
                            var valTok = NextToken(j, ref i);
                            var val = ParseValue(valTok, ref i, j, field.FieldType);
                            field.SetValue(obj, val);
                        }
                        else
                        {
                            // skip unknown
                            SkipValue(ref i, j);
                        }
                    } while (NextToken(j, ref i).type != TokenType.CurlyClose);
                    return obj;
                }

            case TokenType.SquareOpen:
                {
                    // An array target is filled through a temporary List of its element type and
                    // copied into an array at the end. Any other target must be a generic type
                    // whose first type argument is the element type and which implements IList,
                    // such as List<T>.
                    Type elemType = targetType.IsArray
                        ? targetType.GetElementType()
                        : targetType.GetGenericArguments()[0];
                    var list = (System.Collections.IList)Activator
                        .CreateInstance(targetType.IsArray
                            ? typeof(List<>).MakeGenericType(elemType)
                            : targetType);

                    do
                    {
                        var valTok = NextToken(j, ref i);
                        if (valTok.type == TokenType.SquareClose) break;
                        var val = ParseValue(valTok, ref i, j, elemType);
                        list.Add(val);
                    } while (NextToken(j, ref i).type != TokenType.SquareClose);

                    if (targetType.IsArray)
                    {
                        Array arr = Array.CreateInstance(elemType, list.Count);
                        list.CopyTo(arr, 0);
                        return arr;
                    }
                    return list;
                }

            default:
                throw new Exception($"Unexpected token {tok.type}");
        }
    }

    /// <summary>
    /// Stops on the ',', '}' or ']' that ends the value, at depth 0, and leaves it for the caller.
    /// </summary>
    private static void SkipValue(ref int i, string j)
    {
        // depth counts brackets opened inside the skipped value, and a closing bracket at depth 0
        // belongs to the enclosing container. Quoted strings are stepped over so that brackets and
        // commas inside them are ignored. For example, skipping [1,{"a":2}],"b" stops at the comma
        // before "b".
        int depth = 0;
        while (i < j.Length)
        {
            char c = j[i];
            if (c == '{' || c == '[') depth++;
            if (c == '}' || c == ']')
            {
                if (depth-- == 0) break;
            }
            if (c == ',' && depth == 0) break;
            if (c == '"' && j[i - 1] != '\\')
            {
                // skip string
                i++;
                while (i < j.Length && j[i] != '"') i++;
            }
            i++;
        }
    }
}
