// Small replacement for the xBIM toolkit (not the real library): the tokenizer and parser of
// ISO 10303-21 (STEP) text: the schema from the header and the entity instances of the DATA
// section as values, each value keeping the text it was read from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Xbim.Ifc
{
    internal sealed class StepParser
    {
        private readonly string _text;
        private int _position;

        private StepParser(string text)
        {
            _text = text;
        }

        public static List<StepRecord> Parse(string text, out string schema)
        {
            var parser = new StepParser(text);
            var records = new List<StepRecord>();
            schema = null;
            parser.ExpectKeyword("ISO-10303-21");
            parser.Expect(';');
            while (true)
            {
                var keyword = parser.ReadKeyword();
                switch (keyword)
                {
                    case "HEADER":
                        parser.Expect(';');
                        schema = parser.ReadHeader();
                        break;
                    case "DATA":
                        parser.SkipSpace();
                        if (parser.Peek() == '(')
                        {
                            parser.ReadValue();
                        }

                        parser.Expect(';');
                        parser.ReadData(records);
                        break;
                    case "END-ISO-10303-21":
                        parser.Expect(';');
                        return records;
                    default:
                        throw parser.Error($"unexpected section '{keyword}'");
                }
            }
        }

        // Returns the first schema named by FILE_SCHEMA.
        private string ReadHeader()
        {
            string schema = null;
            while (true)
            {
                var name = ReadKeyword();
                if (name == "ENDSEC")
                {
                    Expect(';');
                    return schema;
                }

                var parameters = ReadValue();
                Expect(';');
                if (name == "FILE_SCHEMA" && parameters.Items.Count > 0 && parameters.Items[0].Kind == StepValueKind.List && parameters.Items[0].Items.Count > 0)
                {
                    schema = parameters.Items[0].Items[0].Text;
                }
            }
        }

        private void ReadData(List<StepRecord> records)
        {
            while (true)
            {
                SkipSpace();
                if (Peek() != '#')
                {
                    ExpectKeyword("ENDSEC");
                    Expect(';');
                    return;
                }

                _position++;
                var label = int.Parse(ReadWhile(char.IsDigit), CultureInfo.InvariantCulture);
                Expect('=');
                SkipSpace();
                var start = _position;
                if (Peek() == '(')
                {
                    SkipComplexInstance();
                    records.Add(new StepRecord(label, null, null, _text.Substring(start, _position - start).TrimEnd()));
                }
                else
                {
                    var typeName = ReadKeyword();
                    var parameters = ReadValue();
                    if (parameters.Kind != StepValueKind.List)
                    {
                        throw Error($"expected the parameters of #{label}");
                    }

                    records.Add(new StepRecord(label, typeName, parameters.Items, _text.Substring(start, _position - start)));
                }

                Expect(';');
            }
        }

        private StepValue ReadValue()
        {
            SkipSpace();
            var start = _position;
            var character = Peek();
            StepValueKind kind;
            string text = null;
            List<StepValue> items = null;
            if (character == '$' || character == '*')
            {
                _position++;
                kind = character == '$' ? StepValueKind.Unset : StepValueKind.Derived;
            }
            else if (character == '#')
            {
                _position++;
                kind = StepValueKind.Reference;
                text = ReadWhile(char.IsDigit);
            }
            else if (character == '\'')
            {
                kind = StepValueKind.String;
                text = ReadString();
            }
            else if (character == '"' || character == '.')
            {
                _position++;
                kind = character == '"' ? StepValueKind.Binary : StepValueKind.Enumeration;
                text = ReadWhile(next => next != character);
                Expect(character);
            }
            else if (character == '(')
            {
                kind = StepValueKind.List;
                items = ReadList();
            }
            else if (char.IsDigit(character) || character == '-' || character == '+')
            {
                text = ReadWhile(next => char.IsDigit(next) || next == '-' || next == '+' || next == '.' || next == 'E' || next == 'e');
                kind = text.IndexOfAny(new[] { '.', 'E', 'e' }) >= 0 ? StepValueKind.Real : StepValueKind.Integer;
            }
            else if (char.IsLetter(character))
            {
                kind = StepValueKind.Typed;
                text = ReadKeyword();
                SkipSpace();
                if (Peek() != '(')
                {
                    throw Error($"expected the parameter of the typed value {text}");
                }

                items = ReadList();
            }
            else
            {
                throw Error($"unexpected '{character}'");
            }

            return new StepValue(kind, text, items, _text.Substring(start, _position - start));
        }

        private List<StepValue> ReadList()
        {
            var items = new List<StepValue>();
            Expect('(');
            SkipSpace();
            if (Peek() == ')')
            {
                _position++;
                return items;
            }

            while (true)
            {
                items.Add(ReadValue());
                SkipSpace();
                if (Peek() != ',')
                {
                    Expect(')');
                    return items;
                }

                _position++;
            }
        }

        // Decodes '' and the escapes \\, \X\hh, \S\c, \X2\hhhh…\X0\ and \X4\hhhhhhhh…\X0\. Line
        // breaks inside a string are not part of it.
        private string ReadString()
        {
            var builder = new StringBuilder();
            _position++;
            while (true)
            {
                if (_position >= _text.Length)
                {
                    throw Error("unterminated string");
                }

                var character = _text[_position];
                if (character == '\'')
                {
                    if (At("''"))
                    {
                        builder.Append('\'');
                        _position += 2;
                        continue;
                    }

                    _position++;
                    return builder.ToString();
                }

                if (At("\\\\"))
                {
                    builder.Append('\\');
                    _position += 2;
                }
                else if (At("\\X2\\") || At("\\X4\\"))
                {
                    var digits = At("\\X2\\") ? 4 : 8;
                    _position += 4;
                    while (!At("\\X0\\"))
                    {
                        var codePoint = int.Parse(_text.Substring(_position, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        builder.Append(digits == 4 ? ((char)codePoint).ToString() : char.ConvertFromUtf32(codePoint));
                        _position += digits;
                    }

                    _position += 4;
                }
                else if (At("\\X\\"))
                {
                    builder.Append((char)int.Parse(_text.Substring(_position + 3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _position += 5;
                }
                else if (At("\\S\\"))
                {
                    // The standard's \P…\ code page switch is not decoded, so its characters stay
                    // in the string as plain text. \S\ always shifts the next character into the
                    // upper half of ISO 8859-1, the standard's default page, whatever page was
                    // named before.
                    builder.Append((char)(_text[_position + 3] + 128));
                    _position += 4;
                }
                else
                {
                    if (character != '\r' && character != '\n')
                    {
                        builder.Append(character);
                    }

                    _position++;
                }
            }
        }

        // A complex instance is kept as text: skips to the ";" that ends it, passing over strings.
        private void SkipComplexInstance()
        {
            while (Peek() != ';')
            {
                if (Peek() == '\'')
                {
                    ReadString();
                }
                else
                {
                    _position++;
                }
            }
        }

        private string ReadKeyword()
        {
            SkipSpace();
            var keyword = ReadWhile(character => char.IsLetterOrDigit(character) || character == '_' || character == '-' || character == '!');
            if (keyword.Length == 0)
            {
                throw Error("expected a keyword");
            }

            return keyword;
        }

        private void ExpectKeyword(string keyword)
        {
            var start = _position;
            if (!string.Equals(ReadKeyword(), keyword, StringComparison.Ordinal))
            {
                _position = start;
                throw Error($"expected '{keyword}'");
            }
        }

        private void Expect(char character)
        {
            SkipSpace();
            if (Peek() != character)
            {
                throw Error($"expected '{character}'");
            }

            _position++;
        }

        private string ReadWhile(Func<char, bool> predicate)
        {
            var start = _position;
            while (_position < _text.Length && predicate(_text[_position]))
            {
                _position++;
            }

            return _text.Substring(start, _position - start);
        }

        private void SkipSpace()
        {
            while (_position < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_position]))
                {
                    _position++;
                }
                else if (At("/*"))
                {
                    var end = _text.IndexOf("*/", _position + 2, StringComparison.Ordinal);
                    _position = end < 0 ? _text.Length : end + 2;
                }
                else
                {
                    return;
                }
            }
        }

        private char Peek()
        {
            if (_position >= _text.Length)
            {
                throw Error("unexpected end of file");
            }

            return _text[_position];
        }

        private bool At(string text)
        {
            return string.CompareOrdinal(_text, _position, text, 0, text.Length) == 0;
        }

        private FormatException Error(string message)
        {
            var line = 1;
            for (var index = 0; index < _position && index < _text.Length; index++)
            {
                if (_text[index] == '\n')
                {
                    line++;
                }
            }

            return new FormatException($"Invalid ISO 10303-21 text at line {line}: {message}.");
        }
    }
}
