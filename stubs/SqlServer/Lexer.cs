// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// Splits T-SQL text into tokens.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    enum Tok { Ident, QuotedIdent, Variable, SysVariable, Number, String, Binary, Op, End }

    sealed class Token
    {
        public Tok Kind;
        public string Text;      // identifier or operator text, string value, number text
        public bool Unicode;     // N'...' strings
        public int Line;
        public int Pos;          // offset in the source
        public int EndPos;

        public bool Is(string word) =>
            (Kind == Tok.Ident || Kind == Tok.Op) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Kind == Tok.End ? "end of batch" : Text;
    }

    static class Lexer
    {
        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0, line = 1;
            while (true)
            {
                // whitespace and comments
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '\n') { line++; i++; }
                    else if (char.IsWhiteSpace(c)) i++;
                    else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
                    {
                        while (i < s.Length && s[i] != '\n') i++;
                    }
                    else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                    {
                        int depth = 0;
                        do
                        {
                            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i += 2; }
                            else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/') { depth--; i += 2; }
                            else { if (s[i] == '\n') line++; i++; }
                        } while (depth > 0 && i < s.Length);
                    }
                    else break;
                }
                if (i >= s.Length) { list.Add(new Token { Kind = Tok.End, Text = "", Line = line, Pos = s.Length, EndPos = s.Length }); return list; }
                var t = new Token { Line = line, Pos = i };
                char ch = s[i];
                if ((ch == 'N' || ch == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    i++;
                    t.Kind = Tok.String; t.Unicode = true; t.Text = ReadQuoted(s, ref i, '\'', '\'', ref line);
                }
                else if (ch == '\'')
                {
                    t.Kind = Tok.String; t.Text = ReadQuoted(s, ref i, '\'', '\'', ref line);
                }
                else if (ch == '[')
                {
                    t.Kind = Tok.QuotedIdent; t.Text = ReadQuoted(s, ref i, '[', ']', ref line);
                }
                else if (ch == '"')
                {
                    // Double-quoted text is always an identifier here. SQL Server reads it as a
                    // string literal when QUOTED_IDENTIFIER is OFF.
                    t.Kind = Tok.QuotedIdent; t.Text = ReadQuoted(s, ref i, '"', '"', ref line);
                }
                else if (ch == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    int st = i; i += 2;
                    while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                    t.Kind = Tok.Binary; t.Text = s.Substring(st + 2, i - st - 2);
                }
                else if (char.IsDigit(ch) || (ch == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int st = i;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                    if (i < s.Length && s[i] == '.') { i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length &&
                        (char.IsDigit(s[i + 1]) || ((s[i + 1] == '-' || s[i + 1] == '+') && i + 2 < s.Length && char.IsDigit(s[i + 2]))))
                    {
                        i += 2;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                    }
                    t.Kind = Tok.Number; t.Text = s.Substring(st, i - st);
                }
                else if (ch == '@' || ch == '#' || ch == '_' || char.IsLetter(ch))
                {
                    int st = i;
                    bool sys = ch == '@' && i + 1 < s.Length && s[i + 1] == '@';
                    i += sys ? 2 : 1;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    t.Text = s.Substring(st, i - st);
                    t.Kind = sys ? Tok.SysVariable : ch == '@' ? Tok.Variable : Tok.Ident;
                }
                else
                {
                    string[] ops = { "<>", "!=", ">=", "<=", "!<", "!>", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "::" };
                    string op = null;
                    foreach (var o in ops)
                        if (string.CompareOrdinal(s, i, o, 0, 2) == 0) { op = o; break; }
                    // A currency sign, such as the dollar in $12.50, becomes a one-character
                    // operator here, followed by a number token. SQL Server reads the whole as one
                    // money constant.
                    if (op == null) op = ch.ToString();
                    i += op.Length;
                    t.Kind = Tok.Op; t.Text = op;
                }
                t.EndPos = i;
                list.Add(t);
            }
        }

        static string ReadQuoted(string s, ref int i, char open, char close, ref int line)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length)
                    throw new TsqlException(105, 15, 1, $"Unclosed quotation mark after the character string '{sb}'.");
                char c = s[i];
                if (c == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++;
                    return sb.ToString();
                }
                if (c == '\n') line++;
                sb.Append(c);
                i++;
            }
        }
    }
}
