/*
 * Stand-in for Fluent.Net, which can't be had here: a small parser and formatter for the FTL files
 * the plugin ships. It reads `id = text` messages, indented continuation lines, `{ $name }`
 * placeables and `#` comments; an entry it can't read gives one error and is skipped. Only the
 * members the plugin calls are here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Fluent.Net
{
    public class MessageContextOptions
    {
        /// <summary>Wraps each placeable in Unicode isolation marks (FSI … PDI).</summary>
        public bool UseIsolating { get; set; } = true;
    }

    public class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One parsed message: text parts and variable names, in order. A variable part is stored as
    /// its name with IsVariable set.
    /// </summary>
    public class Message
    {
        internal readonly List<(string Text, bool IsVariable)> Parts = new List<(string, bool)>();
    }

    public class MessageContext
    {
        private static readonly Regex EntryStart = new Regex(@"^([a-zA-Z][a-zA-Z0-9_-]*)\s*=\s?(.*)$");
        private static readonly Regex Placeable = new Regex(@"\{\s*\$([a-zA-Z][a-zA-Z0-9_-]*)\s*\}");
        private readonly Dictionary<string, Message> messages = new Dictionary<string, Message>();
        private readonly MessageContextOptions options;

        public MessageContext(string locale, MessageContextOptions options = null)
        {
            Locale = locale;
            this.options = options ?? new MessageContextOptions();
        }

        public string Locale { get; }

        /// <summary>
        /// Adds every message the reader holds and returns one error per entry that could not be
        /// parsed.
        /// </summary>
        public IList<ParseException> AddMessages(TextReader reader)
        {
            var errors = new List<ParseException>();
            var lines = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // Indented lines continue the entry above them; they are taken together with it.
                var text = new StringBuilder();
                int first = i;
                while (i + 1 < lines.Length && lines[i + 1].Length > 0 && char.IsWhiteSpace(lines[i + 1][0]) && lines[i + 1].Trim().Length > 0)
                {
                    text.Append('\n').Append(lines[++i].Trim());
                }
                var match = EntryStart.Match(line);
                if (!match.Success)
                {
                    errors.Add(new ParseException($"Line {first + 1}: expected a message `id = value`: {line}"));
                    continue;
                }
                var value = (match.Groups[2].Value.Trim() + text).TrimStart('\n');
                var message = Parse(value);
                if (message == null || value.Length == 0)
                {
                    errors.Add(new ParseException($"Line {first + 1}: message {match.Groups[1].Value} has no valid value."));
                    continue;
                }
                messages[match.Groups[1].Value] = message;
            }
            return errors;
        }

        private static Message Parse(string value)
        {
            var message = new Message();
            int position = 0;
            foreach (Match placeable in Placeable.Matches(value))
            {
                message.Parts.Add((value.Substring(position, placeable.Index - position), false));
                message.Parts.Add((placeable.Groups[1].Value, true));
                position = placeable.Index + placeable.Length;
            }
            message.Parts.Add((value.Substring(position), false));
            // A brace left outside a recognised placeable means the entry can't be read.
            foreach (var part in message.Parts)
            {
                if (!part.IsVariable && part.Text.IndexOfAny(new[] { '{', '}' }) >= 0)
                {
                    return null;
                }
            }
            return message;
        }

        public bool HasMessage(string id) => messages.ContainsKey(id);

        public Message GetMessage(string id) => messages.TryGetValue(id, out var message) ? message : null;

        /// <summary>
        /// Formats a message with the given arguments. A missing argument is written as {$name}.
        /// </summary>
        public string Format(Message message, IDictionary<string, object> args = null)
        {
            var result = new StringBuilder();
            foreach (var part in message.Parts)
            {
                if (!part.IsVariable)
                {
                    result.Append(part.Text);
                    continue;
                }
                var value = args != null && args.TryGetValue(part.Text, out var arg) ? Convert.ToString(arg) : "{$" + part.Text + "}";
                result.Append(options.UseIsolating ? "\u2068" + value + "\u2069" : value);
            }
            return result.ToString();
        }
    }
}
